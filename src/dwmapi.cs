using System.Runtime.InteropServices;

namespace WEI
{
    // Binds dwmapi's undocumented colorization call, which gives the desktop's DWM colour.
    static class DWMAPI
    {
        //The block that the native call fills; Windows writes all seven fields
        public struct DwmColorParams
        {
            public uint ColorizationColor;
            public uint ColorizationAfterglow;
            public uint ColorizationColorBalance;
            public uint ColorizationAfterglowBalance;
            public uint ColorizationBlurBalance;
            public uint ColorizationGlassReflectionIntensity;
            public uint ColorizationOpaqueBlend;
        }

        //dwmapi exports this function by ordinal 127 alone, with no name
        [DllImport("dwmapi.dll", EntryPoint = "#127")]
        public static extern void DwmpGetColorizationParameters(out DwmColorParams parameters);
    }
}
