// Stand-in for the ModHub mod (which can't be had here): the entries that mods register in its menu,
// the input block that they set, and a press on an entry as a player clicks it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ModHub
{
    public static class ModHubAPI
    {
        public class Entry
        {
            public string Owner, Name, IconName, Tooltip;
            public Action Open, Close;
            public Sprite Icon;
            public Color? Color;
            public int Order;
            public Func<bool> IsVisible, IsOpen;
        }

        public static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>The owners whose input block is set.</summary>
        public static readonly HashSet<string> BlockedOwners = new HashSet<string>();

        public static void Register(string owner, string name, Action open, string iconName, Sprite icon, Color? color,
            string tooltip, int order, Func<bool> isVisible, Action close, Func<bool> isOpen)
        {
            Entries.RemoveAll(e => e.Owner == owner && e.Name == name);
            Entries.Add(new Entry { Owner = owner, Name = name, Open = open, IconName = iconName, Icon = icon, Color = color,
                Tooltip = tooltip, Order = order, IsVisible = isVisible, Close = close, IsOpen = isOpen });
        }

        public static void SetInputBlock(string owner, bool blocked)
        {
            if (blocked) BlockedOwners.Add(owner);
            else BlockedOwners.Remove(owner);
        }

        /// <summary>Presses the entry as a player clicks it: closes it when it says it is open, else opens it.</summary>
        public static void Press(string name)
        {
            var e = Entries.Find(x => x.Name == name) ?? throw new InvalidOperationException("Нет пункта ModHub: " + name);
            if (e.Close != null && e.IsOpen != null && e.IsOpen()) e.Close();
            else e.Open();
        }
    }
}
