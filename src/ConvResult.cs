/*
 * Plain result holder: a success flag and three string fields, each defaulting to empty.
 */
namespace PritaTia
{
    public class ConvResult
    {
        public bool Ok;
        public string MidFile = "";
        public string Log = "";
        public string UsedCmd = "";
    }
}
