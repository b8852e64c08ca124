/*
 * Holds stateless static helpers. They parse a semicolon-separated key=value string into a
 * dictionary, load an embedded bitmap resource, and split an int into its low and high 16 bits.
 * They also map spell difficulty and slot positions to ACImage icons. The image helpers chain:
 * LevelFromSpellDifficulty turns a difficulty into a level from 0 to 8, and SpellBubble turns that
 * level into an image. The three IconOverlay variants each map positions 0 to 9 to ten images and
 * return null for anything else.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

using VirindiViewService;

namespace Defective
{
    public class Misc
    {

        #region ParseKVP

        /// <summary>
        /// Splits on ';' and then on '=', keeping only the first two parts, so "a=1;b=2=3;c" gives
        /// a→1 and b→2, while c is skipped. An empty string yields an empty map, and a repeated key
        /// keeps its last value.
        /// </summary>
        public static Dictionary<string, string> GetPropertyMap(string properties)
        {
            Dictionary<string, string> returnmap = new Dictionary<string, string>();
            string[] cp = properties.Split(';');

            foreach (String s in cp)
            {
                String[] kvp = s.Split('=');
                if (kvp.Length >= 2) returnmap[kvp[0]] = kvp[1];
            }

            return returnmap;
        }

        #endregion

        #region Image Resource Loader

        public static Bitmap LoadResBMP(string r)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(r))
            using (Bitmap bitmap = new Bitmap(stream))
            {
                // The copy detaches the result from the stream, because a Bitmap built from a
                // stream needs that stream open; both can then be disposed here.
                return new Bitmap(bitmap);
            }
        }

        #endregion

        #region Word Functions

        public static int LoWord(int dwValue)
        {
            // Keeps the low 16 bits, so 0x00030002 gives 2.
            return dwValue & 0xFFFF;
        }

        public static int HiWord(int dwValue)
        {
            // Shifts the high half down and masks it, so 0x00030002 gives 3. The mask also strips
            // sign bits from negative input, giving 0 to 65535.
            return (dwValue >> 16) & 0xFFFF;
        }

        #endregion

        #region ImageFunctions

        public static int LevelFromSpellDifficulty(int difficulty)
        {
            // Guards are tried top-down and the first strictly-greater threshold wins, so the
            // order must stay descending. For example, 300 gives 7, exactly 290 gives 6, and 41
            // gives 2. Anything at or below 1, including negatives, gives 0.
            switch (difficulty)
            {
                case int d when (d > 390):
                    return 8;

                case int d when (d > 290):
                    return 7;

                case int d when (d > 240):
                    return 6;

                case int d when (d > 190):
                    return 5;

                case int d when (d > 140):
                    return 4;

                case int d when (d > 90):
                    return 3;

                case int d when (d > 40):
                    return 2;

                case int d when (d > 1):
                    return 1;

                default: return 0;
            }
        }

        public static ACImage SpellBubble(int level)
        {
            switch (level)
            {
                case 1:
                    return new ACImage(0x13F4);

                case 2:
                    return new ACImage(0x13F5);

                case 3:
                    return new ACImage(0x13F6);

                case 4:
                    return new ACImage(0x13F7);

                case 5:
                    return new ACImage(0x13F8);

                case 6:
                    return new ACImage(0x13F9);

                case 7:
                    return new ACImage(0x1F83);

                case 8:
                    return new ACImage(0x67A6);

                // Any level outside 1 to 8, including the 0 from LevelFromSpellDifficulty, gets
                // the same image as level 3.
                default:
                    return new ACImage(0x13F6);
            }
        }

        public static ACImage IconOverlay(int pos)
        {
            // Positions 0 to 9 map to ten consecutive image ids.
            switch (pos)
            {
                case 0:
                    return new ACImage(0x109d);

                case 1:
                    return new ACImage(0x109e);

                case 2:
                    return new ACImage(0x109f);

                case 3:
                    return new ACImage(0x10a0);

                case 4:
                    return new ACImage(0x10a1);

                case 5:
                    return new ACImage(0x10a2);

                case 6:
                    return new ACImage(0x10a3);

                case 7:
                    return new ACImage(0x10a4);

                case 8:
                    return new ACImage(0x10a5);

                case 9:
                    return new ACImage(0x10a6);
            }
            // Positions outside 0 to 9 return null, so callers must check before using the image.
            return null;
        }

        /// <summary>
        /// Same position mapping as IconOverlay, but over a separate run of ten ids; it also
        /// returns null outside 0 to 9.
        /// </summary>
        public static ACImage IconOverlayDim(int pos)
        {
            switch (pos)
            {
                case 0:
                    return new ACImage(0x19EC);

                case 1:
                    return new ACImage(0x19ED);

                case 2:
                    return new ACImage(0x19EE);

                case 3:
                    return new ACImage(0x19EF);

                case 4:
                    return new ACImage(0x19F0);

                case 5:
                    return new ACImage(0x19F1);

                case 6:
                    return new ACImage(0x19F2);

                case 7:
                    return new ACImage(0x19F3);

                case 8:
                    return new ACImage(0x19F4);

                case 9:
                    return new ACImage(0x19F5);
            }
            return null;
        }

        /// <summary>
        /// Third variant of the position mapping with its own ten consecutive ids, again returning
        /// null outside 0 to 9.
        /// </summary>
        public static ACImage IconOverlayDisabled(int pos)
        {
            switch (pos)
            {
                case 0:
                    return new ACImage(0x1ACC);

                case 1:
                    return new ACImage(0x1ACD);

                case 2:
                    return new ACImage(0x1ACE);

                case 3:
                    return new ACImage(0x1ACF);

                case 4:
                    return new ACImage(0x1AD0);

                case 5:
                    return new ACImage(0x1AD1);

                case 6:
                    return new ACImage(0x1AD2);

                case 7:
                    return new ACImage(0x1AD3);

                case 8:
                    return new ACImage(0x1AD4);

                case 9:
                    return new ACImage(0x1AD5);
            }
            return null;
        }

        #endregion ImageFunctions
    }
}
