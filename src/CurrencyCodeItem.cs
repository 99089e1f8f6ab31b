/// <summary>
/// Plain pair of a currency code and its display name, with lowercase property names.
/// </summary>
public class CurrencyCodeItem
{
    public string code { get; set; }
    public string name { get; set; }
}
