/*
 * Pairs a code string with a name string, both settable.
 */
namespace WelviRio.Views
{
    public class LangCodeItem
    {
        public string code { get; set; }
        public string name { get; set; }
    }
}
