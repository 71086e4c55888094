// Stand-in for the HASP dongle wrapper: no dongle is attached, so there is no factory key.
namespace ZalraNexHASP
{
    public class HASP
    {
        public class HASP_Info
        {
            public enum VARIANT_SW
            {
            }

            public bool jeTovarniKlic;
        }

        public static HASP_Info HaspInfo = new HASP_Info();
    }
}
