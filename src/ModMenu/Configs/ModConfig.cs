using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ModMenu.Configs
{
    // One .cfg file in the window's list: the mod it belongs to, its settings, and when it needs saving.
    internal sealed class ModConfig
    {
        // Edits are written once the file has been left alone this long, so dragging a slider
        // doesn't rewrite the file on every frame.
        private const float IdleSeconds = 1f;

        private readonly CfgDocument _doc;
        // The loaded mod's own config, reread after each save so the mod sees the new values.
        private readonly ConfigFile _live;
        private bool _dirty;
        private float _changedAt;

        public string Name { get; }
        public string Version { get; }
        public string FilePath { get; }
        public string RelativePath { get; }
        public bool IsCore { get; }
        public bool IsLive => _live != null;
        public List<Setting> Settings => _doc.Settings;

        public ModConfig(string path, PluginInfo plugin, ConfigFile live)
        {
            FilePath = Path.GetFullPath(path);
            RelativePath = Path.GetRelativePath(Paths.GameRootPath, FilePath).Replace('\\', '/');
            IsCore = string.Equals(Path.GetFileName(FilePath), "BepInEx.cfg", StringComparison.OrdinalIgnoreCase);
            _live = live;
            _doc = new CfgDocument(FilePath, this);

            if (plugin != null)
            {
                Name = plugin.Metadata.Name;
                Version = plugin.Metadata.Version.ToString();
            }
            else if (IsCore)
            {
                Name = "BepInEx";
            }
            else
            {
                // The header reads "<name> v<version>"; without one the file name stands in.
                var header = _doc.Header;
                int v = header == null ? -1 : header.LastIndexOf(" v", StringComparison.Ordinal);
                Name = v > 0 ? header.Substring(0, v) : header ?? Path.GetFileNameWithoutExtension(FilePath);
                Version = v > 0 ? header.Substring(v + 2) : null;
            }
        }

        public void MarkDirty()
        {
            _dirty = true;
            _changedAt = Time.unscaledTime;
        }

        public void SaveIfIdle()
        {
            if (_dirty && Time.unscaledTime - _changedAt >= IdleSeconds) Save();
        }

        public void Save()
        {
            if (!_dirty) return;
            _dirty = false;
            try
            {
                _doc.Save();
                _live?.Reload();
                Plugin.Log.LogInfo($"Saved {RelativePath}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Couldn't save {RelativePath}: {e.Message}");
            }
        }

        // Rereads the file, dropping unsaved edits; returns null or the error.
        public string Reload()
        {
            try
            {
                _doc.Load();
                _dirty = false;
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }
}
