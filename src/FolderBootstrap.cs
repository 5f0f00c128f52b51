using System;
using System.IO;
using BepInEx;

/// <summary>
/// Returns false both when the folder already existed and when the fallback path was used, so a
/// false result does not mean the path is under parent.
/// </summary>
public static class FolderBootstrap
{
    // Creates `folder` under `parent`; if that fails, falls back to plugins/<folder>.
    // Writes readme only when none exists yet, never overwriting it. Returns true if created.
    public static bool Ensure(string parent, string folder, out string path, string readme = null)
    {
        path = null;
        bool created = false;

        try
        {
            string p = Path.Combine(parent, folder);
            if (!Directory.Exists(p))
            {
                Directory.CreateDirectory(p);
                created = true;
            }

            path = p;
        }
        catch (Exception)
        {
            // parent is null or creation failed — fall back to plugins/<folder>.
            try { path = Path.Combine(Paths.PluginPath, folder); }
            catch { path = folder; }

            try { Directory.CreateDirectory(path); }
            catch { }
        }

        // path is always non-null here: either the combined path or a fallback, even if that
        // fallback directory could not be created.
        if (!string.IsNullOrEmpty(readme))
        {
            try
            {
                string txt = Path.Combine(path, "README.txt");
                if (!File.Exists(txt))
                    File.WriteAllText(txt, readme);
            }
            catch { /* never block creation on a readme */ }
        }

        return created;
    }
}
