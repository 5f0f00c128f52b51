// RendererHandler.cs — Single-Renderer Texture / Material Orchestrator.
using System.Collections.Generic;
using UnityEngine;

namespace TextureToolbox
{
    public static class RendererHandler
    {
        private static readonly List<Material> _matsBuffer = new List<Material>(16);

        public static void Process(Renderer renderer)
        {
            if (!renderer) return;
            // Shared materials are read because Renderer.materials would create per-renderer
            // copies; the reused buffer is cleared afterwards so it holds no material references.
            renderer.GetSharedMaterials(_matsBuffer);
            for (int i = 0; i < _matsBuffer.Count; i++)
            {
                if (_matsBuffer[i]) MaterialProcessor.Process(_matsBuffer[i]);
            }
            _matsBuffer.Clear();
        }
    }
}
