using System.IO;
using UnityEngine;

namespace VallaTec.AssetManagement
{
    /// <summary>
    /// Checks the plug-in's asset folders before anything loads from them: Icons/ holds the PNG
    /// icons that Main loads, Models/ the OBJ, MTL and PNG files that MelsavelShermanObj imports.
    /// </summary>
    internal static class AssetImporter
    {
        internal static void Initialize()
        {
            string root = Path.GetDirectoryName(typeof(Launcher).Assembly.Location);
            foreach (string folder in new[] { "Icons", "Models" })
            {
                string path = Path.Combine(root, folder);
                if (!Directory.Exists(path)) { Debug.LogWarning("[MelsavelAssets] Missing asset folder " + path + "; procedural art is used."); continue; }
                Debug.Log("[MelsavelAssets] " + folder + ": " + Directory.GetFiles(path).Length + " files in " + path);
            }
        }
    }
}
