namespace Ixletor.Rechnung.Rendering;

public static class Constants
{
    /// <summary>
    /// Rate of the 4 % flat-rate compensation, printed as "Ausgleich" instead of VAT.
    /// </summary>
    public const decimal BhSurchargeAmount = 4m;
}
