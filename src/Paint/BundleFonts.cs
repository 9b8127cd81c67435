using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using MelonLoader;
using MelonLoader.Utils;
using Il2CppTMPro;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using GlyphRenderMode = UnityEngine.TextCore.LowLevel.GlyphRenderMode;
using Sideload.Bundle;
using Sideload.Css;

namespace Sideload.Paint;

// Fonts that ship in the page bundle, declared with CSS @font-face. The 
// rule's source names a file in the bundle.
//
// What this module owns:
//
//   - Which asset renders the text of a family. Every font file the page 
//     declares becomes a TMP_FontAsset, loaded from disk with 
//     TMP_FontAsset.CreateFontAsset and kept per content hash, so a 
//     repack that changes the bytes is a new asset and the old one is 
//     destroyed.
//   - Fallback. A game UI face is attached as a fallback on every page 
//     font, for glyphs the page's file lacks.
//   - Lifecycle against the scope. The assets of the previous pass are 
//     destroyed once the new set is live: the ones the new pass kept 
//     survive, gone files and replaced bytes do not.
//   - The cache directory, swept on the first load of a scope in a 
//     session so disk matches what the page actually declared.
//
// Outside a page scope nothing is registered and Resolve returns null - 
// those elements keep the game-ui fallback.
internal static class BundleFonts {
    // Rasterisation size of the dynamic atlas, the padding that goes with 
    // it, and the atlas size in pixels of every page font.
    private const int SamplingPoint = 90;
    private const int Padding = 9;
    private const int AtlasSize = 1024;

    // Every family a page declares, per scope.
    //
    //   ByHash     one TMP_FontAsset per distinct file - the same file 
    //              under several family names shares one asset (and so 
    //              one atlas) instead of rasterising twice.
    //   Families   family name -> its rules and matching assets (paired 
    //              by index). The family name is the CSS name, not the 
    //              file's internal family name.
    private sealed class ScopeFonts {
        /// <summary>
        /// CSS family names are matched case-insensitively, so "Body" and "body" are the same
        /// family.
        /// </summary>
        internal readonly Dictionary<string, Family> Families
            = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, TMP_FontAsset> ByHash = new();
    }

    private sealed class Family {
        internal readonly List<FontFaceRule> Rules = new();
        internal readonly List<TMP_FontAsset> Assets = new();
    }

    private static readonly Dictionary<string, ScopeFonts> _scopes = new();
    private static readonly HashSet<string> _reported = new();

    // Scopes whose cache dir has been swept this session: the first load of 
    // a page is the one that knows which files the page still declares.
    private static readonly HashSet<string> _swept = new();

    // Start one scope pass: drop anything registered outside a page, pick 
    // up the bundle's @font-face once, and remember the new registry so a 
    // later pass can release its assets.
    internal static void Prepare(string scope, AppBundle bundle,
                                 IReadOnlyList<FontFaceRule> faces) {
        if (string.IsNullOrEmpty(scope)) {
            // Cannot key a registry or a cache folder on nothing: faces 
            // declared on a URL outside a page keep no font of their own, 
            // and the elements that ask for one just fall back.
            if (faces is { Count: > 0 })
                Core.Log?.Warning(
                    "@font-face ignored: the page has no app id to keep its "
                    + "fonts under.");
            return;
        }

        _scopes.TryGetValue(scope, out var old);
        var fonts = new ScopeFonts();

        // With no faces, or no bundle, the new registry stays empty and Release destroys every
        // asset of the previous pass.
        if (faces is { Count: > 0 }) {
            if (bundle == null) {
                Report(scope + "|nobundle",
                    scope + ": @font-face ignored - the page has no bundle "
                    + "to read files from.");
            } else {
                Sweep(scope, faces, bundle);
                foreach (var rule in faces)
                    Load(scope, bundle, rule, old, fonts);
            }
        }

        // The new registry goes live before the old one is released. Release destroys only old
        // assets whose hash the new pass did not keep, so an asset reused by this pass survives.
        _scopes[scope] = fonts;
        Release(scope, old, fonts);
    }

    // The page's own asset for a font-family reference, or null - the caller 
    // keeps the game-ui fallback.
    internal static TMP_FontAsset Resolve(string scope, string family,
                                          int weight, bool italic) {
        // A null scope becomes "", which is never registered because Prepare returns early on an
        // empty scope. The lookup then misses and the caller gets null.
        if (_scopes.TryGetValue(scope ?? "", out var fonts)
            && fonts.Families.TryGetValue(family ?? "", out var set)) {
            var i = FontFaces.Pick(set.Rules, weight, italic);
            // A negative index means no rule of the family matched the weight and style.
            var asset = i >= 0 ? set.Assets[i] : null;
            if (asset != null) return asset;
        }
        Report(scope + "|family|" + family,
            scope + ": font-family '" + family + "' has no @font-face that "
            + "loaded - text falls back to game-ui.");
        return null;
    }

    private static void Load(string scope, AppBundle bundle, FontFaceRule rule,
                             ScopeFonts old, ScopeFonts next) {
        var label = scope + ": @font-face " + rule.Describe();

        if (rule.Source == null) {
            Report(scope + "|" + rule.Describe() + "|" + rule.Problem,
                label + " is not loaded - " + rule.Problem + ".");
            return;
        }

        var bytes = bundle.ReadBytes(rule.Source);
        if (bytes == null || bytes.Length == 0) {
            // The source may point at a file the bundle does not ship; the 
            // warning names the path that was looked for.
            Report(scope + "|missing|" + rule.Source,
                $"{label} is not loaded - '{rule.Source}' is neither in the "
                + $"bundle nor in {bundle.OverrideRoot}.");
            return;
        }

        var hash = Hash(bytes);

        // Dedupe within this pass and against the previous pass of the same 
        // scope: a file with a hash already loaded reuses its asset.
        TMP_FontAsset asset = null;
        // Lookup order is this pass first, then the previous pass, then a fresh asset. Reusing the
        // old asset puts its hash in next.ByHash, which keeps Release from destroying it.
        if (next.ByHash.TryGetValue(hash, out var shared)) {
            asset = shared;
        } else if (old != null && old.ByHash.TryGetValue(hash, out var previous)
                   && previous != null) {
            asset = previous;
        } else {
            asset = Create(scope, rule, bytes, hash, label);
        }

        // A failed face is never registered. Pick only sees the faces of a family that loaded.
        if (asset == null) return;

        next.ByHash[hash] = asset;
        var name = rule.Family.Trim();
        if (!next.Families.TryGetValue(name, out var set))
            next.Families[name] = set = new();
        // Rules and Assets are always appended together, so index i of one matches index i of the
        // other. Resolve relies on that pairing after Pick.
        set.Rules.Add(rule);
        set.Assets.Add(asset);
    }

    // Build the TMP asset from the file - the file must stay readable for the 
    // life of the page, so it is kept under the cache directory.
    private static TMP_FontAsset Create(string scope, FontFaceRule rule,
                                        byte[] bytes, string hash,
                                        string label) {
        string path;
        try {
            var dir = Folder(scope);
            Directory.CreateDirectory(dir);
            var ext = Path.GetExtension(rule.Source);
            // Only ".otf" keeps its extension. Any other extension, or none, is stored as ".ttf".
            path = Path.Combine(dir, hash + (ext.ToLowerInvariant() == ".otf"
                ? ".otf" : ".ttf"));
            // The file name is the content hash, so an existing file already holds these bytes and
            // is not rewritten.
            if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
        } catch (Exception e) {
            Core.Log?.Error(label + " is not loaded - the font file could not "
                            + "be written to the cache: " + e.Message);
            return null;
        }

        try {
            var asset = TMP_FontAsset.CreateFontAsset(
                path, 0, SamplingPoint, Padding, GlyphRenderMode.SDFAA,
                AtlasSize, AtlasSize);
            if (asset == null) {
                Core.Log?.Error(label + " is not loaded - the font engine "
                                + "refused '" + rule.Source + "' (not a "
                                + "TrueType or OpenType file it can read).");
                return null;
            }
            UnityEngine.Object.DontDestroyOnLoad(asset);
            // HideAndDontSave also keeps Unity from unloading the asset as unused. Together with
            // DontDestroyOnLoad, it lives until Destroy below removes it.
            asset.hideFlags = HideFlags.HideAndDontSave;
            // For example, family "Body", WeightMin 700, italic gives "Body 700 Italic".
            asset.name = rule.Family.Trim() + " " + rule.WeightMin
                         + (rule.Italic ? " Italic" : "");
            AddFallback(asset, label);
            Core.Log?.Msg($"{label} loaded from '{rule.Source}' "
                          + $"({bytes.Length} bytes, dynamic atlas).");
            return asset;
        } catch (Exception e) {
            Core.Log?.Error(label + " is not loaded - creating the font asset "
                            + "failed: " + e.Message);
            return null;
        }
    }

    // Point the asset at a game UI face for glyphs the page's file lacks. 
    // A missing game face is reported and skipped.
    private static void AddFallback(TMP_FontAsset asset, string label) {
        try {
            // The fallback is the game-ui face at weight 400, normal style.
            var game = FontRegistry.Resolve("game-ui", 400, FontStyleKind.Normal);
            if (game == null) {
                Core.Log?.Warning(label + ": no game UI face to fall back on "
                                  + "for glyphs the file lacks.");
                return;
            }
            // The fallback table is an Il2Cpp list, so a managed List cannot be assigned. The
            // table is replaced with the single game face.
            var list = new Il2CppSystem.Collections.Generic.List<TMP_FontAsset>();
            list.Add(game);
            asset.fallbackFontAssetTable = list;
        } catch (Exception e) {
            Core.Log?.Warning(label + ": the fallback face could not be "
                              + "attached (" + e.Message + ") - glyphs the "
                              + "file lacks draw as boxes.");
        }
    }

    // Drop what the previous revision had that the new one no longer keeps. 
    // The compare is by value (hash), so a byte identical face that 
    // reshuffled its order is not destroyed and recreated for nothing.
    private static void Release(string scope, ScopeFonts old,
                                ScopeFonts next) {
        if (old == null) return;
        var n = 0;
        foreach (var (hash, asset) in old.ByHash)
            if (!next.ByHash.ContainsKey(hash) && Destroy(asset, scope)) n++;
        if (n > 0)
            Core.Log?.Msg(scope + ": released " + n + " font asset(s) the page "
                          + "no longer uses.");
    }

    // One TMP font asset carries its own atlas Texture2D(s) and material. 
    // Replacing a set releases all of them, or a page leaks atlas memory.
    private static bool Destroy(TMP_FontAsset asset, string scope) {
        if (asset == null) return false;
        try {
            // The textures and the material are read from the asset before the asset itself is
            // destroyed.
            var textures = asset.atlasTextures;
            if (textures != null)
                foreach (var t in textures)
                    if (t != null) UnityEngine.Object.Destroy(t);
            if (asset.material != null)
                UnityEngine.Object.Destroy(asset.material);
            UnityEngine.Object.Destroy(asset);
            return true;
        } catch (Exception e) {
            Core.Log?.Warning(scope + ": a font asset could not be released ("
                              + e.Message + ") - it stays in memory until the "
                              + "game closes.");
            return false;
        }
    }

    // Delete cache files no font of this scope declares any more. Once per 
    // scope per session: later passes write the very hashes they keep.
    private static void Sweep(string scope,
                              IReadOnlyList<FontFaceRule> faces,
                              AppBundle bundle) {
        // HashSet.Add returns false on a second call, so the sweep runs once per scope per
        // session.
        if (!_swept.Add(scope)) return;
        var dir = Folder(scope);
        if (!Directory.Exists(dir)) return;

        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Rules without a source, or whose file reads empty, add no hash, so their cached files
        // are deleted.
        foreach (var rule in faces) {
            if (rule.Source == null) continue;
            var bytes = bundle.ReadBytes(rule.Source);
            if (bytes != null && bytes.Length > 0) keep.Add(Hash(bytes));
        }
        foreach (var file in Directory.GetFiles(dir)) {
            // The extension is ignored, so a kept hash keeps both its .ttf and .otf file. Any file
            // whose name is not a kept hash is deleted.
            if (keep.Contains(Path.GetFileNameWithoutExtension(file))) continue;
            try { File.Delete(file); }
            catch (Exception e) {
                Core.Log?.Warning(scope + ": stale font cache file '" + file
                                  + "' not deleted: " + e.Message);
            }
        }
    }

    // <UserData>/Sideload/fonts/<scope>/ - one directory per page scope, files 
    // named by content hash.
    private static string Folder(string scope) {
        var safe = scope;
        // Characters not allowed in a file name become '_', for example "my/app" becomes "my_app".
        foreach (var c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
        return Path.Combine(MelonEnvironment.UserDataDirectory, "Sideload",
                            "fonts", safe);
    }

    // The first 12 bytes (24 hex chars) of SHA-256: enough to tell font blobs 
    // apart, short enough to read in a cache listing.
    private static string Hash(byte[] bytes) {
        using var sha = SHA256.Create();
        // Twelve of the 32 digest bytes give 24 hex characters. ToHexString yields upper case,
        // which is lowered to match the cache file names.
        return Convert.ToHexString(sha.ComputeHash(bytes), 0, 12).ToLowerInvariant();
    }

    /// <summary>
    /// Each key warns once per session and is never cleared. Keys carry the scope, so each scope
    /// reports a problem once.
    /// </summary>
    private static void Report(string key, string line) {
        if (_reported.Add(key)) Core.Log?.Warning(line);
    }
}
