/*
 * Wraps a BepInEx ConfigEntry whose effective value can be overridden by a value the server sends.
 * Each instance registers itself with ConfigSync; a local edit raises Changed and re-sends the
 * settings, and ApplyServer parses and clamps the server's text. ClearServer returns to the local
 * value, and Changed fires on every switch so listeners re-read Value.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UndisturbedBossFights
{
    /// <summary>
    /// A config entry whose value on a game client is the server's while connected
    /// to that server. <c>Entry.Value</c> keeps the player's own value so the settings file and
    /// the local config manager still show the player's file.
    /// </summary>
    public class Synced<T> : ISynced
    {
        public readonly ConfigEntry<T> Entry;
        public event Action Changed;

        private T serverValue;
        private bool hasServerValue;

        public Synced(ConfigEntry<T> entry)
        {
            Entry = entry;
            // Fires even while a server value is in effect, although Value does not change then.
            entry.SettingChanged += (s, e) => { RaiseChanged(); ConfigSync.OnLocalChanged(); };
            ConfigSync.Register(this);
        }

        /// <summary>The effective value: the server's while connected to a server, else the local one.</summary>
        public T Value
        {
            get { return hasServerValue ? serverValue : Entry.Value; }
        }

        public string Key
        {
            // "Section/Key" string, matched exactly by the receiver.
            get { return Entry.Definition.Section + "/" + Entry.Definition.Key; }
        }

        public string Serialize()
        {
            // Sends the local file's value, not Value.
            return TomlTypeConverter.ConvertToString(Entry.Value, typeof(T));
        }

        public void ApplyServer(string text)
        {
            serverValue = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
            AcceptableValueBase range = Entry.Description.AcceptableValues;
            // Example: a range of 10 to 200 turns a server value of 500 into 200.
            if (range != null) serverValue = (T)range.Clamp(serverValue);
            hasServerValue = true;
            RaiseChanged();
        }

        public void ClearServer()
        {
            // Raises Changed only when a server value was actually in effect.
            if (!hasServerValue) return;
            hasServerValue = false;
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            Action handler = Changed;
            if (handler != null) handler();
        }
    }
}
