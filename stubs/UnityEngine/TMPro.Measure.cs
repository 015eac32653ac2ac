// Stand-in for TMP_Text.GetPreferredValues(text, width, height): the size a given text needs when it wraps at a
// width, measured like GetPreferredValues() (a fixed advance per character, a line height from the font size).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public abstract partial class TMP_Text
    {
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float advance = fontSize * ((fontStyle & FontStyles.Bold) != 0 ? 0.6f : 0.55f);
            int perLine = width > 0 && enableWordWrapping ? Math.Max(1, (int)(width / advance)) : int.MaxValue;
            var lines = new List<int>();
            foreach (string paragraph in (text ?? "").Split('\n'))
            {
                int current = 0;
                foreach (string word in paragraph.Split(' '))
                {
                    int need = current == 0 ? word.Length : current + 1 + word.Length;
                    if (need > perLine && current > 0) { lines.Add(current); current = word.Length; }
                    else current = need;
                }
                lines.Add(current);
            }
            int longest = 0;
            foreach (int l in lines) longest = Math.Max(longest, l);
            return new Vector2(Math.Min(longest * advance, width > 0 ? width : float.MaxValue), lines.Count * fontSize * 1.2f);
        }
    }
}
