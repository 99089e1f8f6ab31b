/// <summary>
/// Plain pair of a language code and its display name, with lowercase property names.
/// </summary>
public class LangCodeItem
{
    public string code { get; set; }
    public string name { get; set; }
}
