/*
 * Constants and helpers for remote sensor messages. They map negative bar state codes to short
 * error text, and turn level counts into inch strings when the bar state matches what the
 * calibration mode expects.
 */
using System;
using System.Collections.Generic;

namespace G808BT3Sys
{
    //This class presents handy collection of constants for parsing Remote Sensor messages
    public class SBar
    {
        /// <summary>
        /// Negative values are error codes that GetExceptionString looks up by absolute value.
        /// Values 0 to 2 are the in-range states checked against the mode.
        /// </summary>
        public enum State
        {
            Bootloader = -6,
            NoCal = -5,
            NoL = -4,
            Sun = -3,
            BL = -2,
            Init = -1,
            TX = 0,
            X = 1,
            HX_XD = 2
        };
        
        public enum DisplayMode
        {
            InvalidLow = 0,
            TX = 1,
            X = 2,
            HX = 3,
            XD = 4,
            BarOoR = 5,
            CalOoR = 6,
            Mismatch = 7,
            Unknown = 8,
            Invalid = 9
        }
        
        /// <summary>
        /// Example: -5 gives "NoCal" and -7 gives "NaE". Zero or any positive value gives "OoR".
        /// </summary>
        public static string GetExceptionString(int ex)
        {
            if (ex < 0)
            {
                int index = ex * -1;
                if (index < exception.Length)
                {
                    return exception[index];
                }
                return "NaE";
            }
            return "OoR";
        }

        private static readonly string[] exception = { "OK", "Init", "BL", "Sun", "NoL", "NoCal", "Bootloader" };

        /// <summary>
        /// The bar state each mode expects. Sixth and Tenth both expect HX_XD.
        /// </summary>
        public static readonly Dictionary<Mode, State> Modes = new Dictionary<Mode, State>() {
            { Mode.Quarter, State.TX},
            { Mode.Third, State.X},
            { Mode.Sixth, State.HX_XD},
            { Mode.Tenth, State.HX_XD},
        };

        /// <summary>
        /// Chooses the scaling that GetLevelString applies to each mode.
        /// </summary>
        private static readonly Dictionary<Mode, DisplayMode> ModeToDisplayMode = new Dictionary<Mode, DisplayMode>() {
            { Mode.Quarter, DisplayMode.TX},
            { Mode.Third, DisplayMode.X},
            { Mode.Sixth, DisplayMode.XD},
            { Mode.Tenth, DisplayMode.HX},
        };

        /// <summary>
        /// Range checks come first. Then the pair must match Modes. Example: state 0 with mode 2
        /// (Quarter) gives TX, and state 1 with mode 2 gives Mismatch.
        /// </summary>
        public static DisplayMode GetDisplayMode(int state_, int mode_)
        {
            if((state_ < 0) || (state_ > 2))
            {
                return DisplayMode.BarOoR;
            }
            if((mode_ < 0) || (mode_ > 3))
            {
                return DisplayMode.CalOoR;
            }
            State state = (State)state_;
            Mode mode = (Mode)mode_;
            if(Modes.ContainsKey(mode))
            {
                if(Modes[mode] == state)
                {
                    if(ModeToDisplayMode.ContainsKey(mode))
                    {
                        return ModeToDisplayMode[mode];
                    }
                }else{
                    return DisplayMode.Mismatch;
                }
            }
            return DisplayMode.Unknown;
        }

        /// <summary>
        /// Any in-range pair gives "Bad Array". Only out-of-range values give other text.
        /// </summary>
        public static string getBarString(int state_, int mode_)
        {
            if((state_ < 0) || (state_ > 2))
            {
                return "Bad State";
            }
            if((mode_ < 0) || (mode_ > 3))
            {
                return "Bad Mode";
            }
            return "Bad Array";
        }

        public enum Mode
        {
            /// <summary>
            /// Numbered 0 to 4 in this order, so calMode 0 is Tenth and 3 is Third.
            /// </summary>
            Tenth, Sixth, Quarter, Third, Invalid
        }

        /// <summary>
        /// Scales counts to hundredths of an inch: 25 per count for TX, about 33.3 for X, about
        /// 16.7 for XD and 10 for HX. Example: X with 7 counts gives 231 + 2 = 233, shown as
        /// "2.33\"", and XD with 6 counts gives 96 + 3 + 1 = 100, shown as "1.00\"".
        /// </summary>
        public static string GetLevelString(int level, int calMode, int barState)
        {
            int scaledLevel = level;
            DisplayMode displayMode = GetDisplayMode(barState, calMode);
            switch(displayMode)
            {
                case DisplayMode.TX:
                    scaledLevel = level * 25;
                    break;
                case DisplayMode.XD:
                    scaledLevel = (level * 16) + (level/2) + (level/6);
                    break;
                case DisplayMode.X:
                    scaledLevel = (level * 33) + (level/3);
                    break;
                case DisplayMode.HX:
                    scaledLevel = level * 10;
                    break;
                case DisplayMode.Mismatch:
                    // A mismatch shows the raw counts between asterisks. Every other non-scaling
                    // result shows the display mode's name.
                    return $"* {scaledLevel} *";
                default:
                    return displayMode.ToString();
            }
            return (scaledLevel/100f).ToString("0.00")+"\"";
        }

        /// <summary>
        /// Scales by the mode alone and ignores barState. A calMode of 4 or more gives the raw "N
        /// c" text, and a negative one passes the counts through unscaled as hundredths.
        /// </summary>
        public static string getLevelString2(int level, int calMode, int barState)
        {
            int scaledLevel = level;
            if(calMode < (int)Mode.Invalid){
                switch((Mode)calMode)
                {
                    case Mode.Quarter:
                        scaledLevel = level * 25;
                        break;
                    case Mode.Sixth:
                        scaledLevel = (level * 16) + (level/2) + (level/6);
                        break;
                    case Mode.Third:
                        scaledLevel = (level * 33) + (level/3);
                        break;
                    case Mode.Tenth:
                        scaledLevel = level * 10;
                        break;
                }
                return (scaledLevel/100f).ToString("0.00")+"\"";
            }
            return $"{scaledLevel} c";
        }
        /// <summary>
        /// RTPacketV1 prints units through these names, so renaming a member changes the displayed
        /// text.
        /// </summary>
        public enum VolumeUnits
        {
            bbls = 0,
            us_gal = 1,
            m3 = 2,
            liters = 3,
            us_pints = 4,
            gal = 5,
            pints = 6,
            custom = 7
        }
    }
}
