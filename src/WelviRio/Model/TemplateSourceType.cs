/*
 * Template origins; Local is the fallback when parsing fails.
 */
namespace WelviRio.Model
{
    public enum TemplateSourceType
    {
        Local,
        FreeOnline,
        PremiumOnline
    }
}
