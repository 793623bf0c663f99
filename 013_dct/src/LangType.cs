/*
 * Holds one listed language: its file code and display name.
 */
namespace dct
{
    public class LangType
    {
        public string shortCut { get; set; }
        public string name { get; set; }

    }



}
