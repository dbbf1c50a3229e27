// A stand-in for the Unity engine's API (not the engine): how Resources turns a file into art. A texture is the PNG or
// JPEG it holds, or a blank 1x1 placeholder; a shader is named by its file's Shader "..." line (else its path) and is
// found by Shader.Find from then on; a material is a blank lit material; a texture array has the image's size.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static partial class Resources
    {
        static partial void RegisterLoaders(Dictionary<Type, Func<string, string, Object>> loaders)
        {
            loaders[typeof(Texture2D)] = (path, file) => LoadTexture(file);
            loaders[typeof(Texture2DArray)] = (path, file) =>
            {
                var image = LoadTexture(file);
                return new Texture2DArray(image.width, image.height);
            };
            loaders[typeof(Shader)] = (path, file) =>
            {
                var m = Regex.Match(File.ReadAllText(file), "Shader\\s+\"([^\"]+)\"");
                return Shader.Register(m.Success ? m.Groups[1].Value : path);
            };
            loaders[typeof(Material)] = (path, file) => new Material(Shader.Find("Universal Render Pipeline/Lit"));
            RegisterMeshLoader(loaders);
        }

        // A file that is no image leaves the new texture as it is: 1x1, transparent black.
        static Texture2D LoadTexture(string file)
        {
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.LoadImage(File.ReadAllBytes(file));
            return tex;
        }
    }
}
