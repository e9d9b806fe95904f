// Temporary bridge, until IconFactory.cs (issue 6) and the settings palette it reads (AppSettings,
// issue 5) are in the build: the cell tint of a snip, with IconFactory's own wash and its fixed
// colours. Delete this file when IconFactory.cs comes in.
using System;
using System.Drawing;
using Zendabex.Core.Models;

namespace ZendaBex.Excel
{
    internal static class IconFactory
    {
        public static Color RecordTintColor(SnipRecord snip)
        {
            var type = snip?.SourceType ?? snip?.Type;
            var c = type == SnipType.Validation ? Color.FromArgb(0x22, 0xc5, 0x5e) : type == SnipType.Exception ? Color.FromArgb(0xdc, 0x26, 0x26) : Color.FromArgb(0x0f, 0x6b, 0x46);
            return Color.FromArgb((int)Math.Round(255 - (255 - c.R) * 0.14), (int)Math.Round(255 - (255 - c.G) * 0.14), (int)Math.Round(255 - (255 - c.B) * 0.14));
        }
    }
}
