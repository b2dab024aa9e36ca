namespace Ixletor.Rechnung.Rendering.Components;

public enum InfoBoxPlacement
{
    NextToAddress,
}

/// <summary>
/// Switches of the info box. The rows the component asks for follow the flags of the same meaning;
/// the account-number row shows whenever it has a value, without border or colons.
/// </summary>
public sealed record InfoBoxStyle(bool ShowQr, bool ShowIban, bool ShowCustomerNumber, string CustomLabel, bool ShowInvoiceNumber, bool ShowDate, bool ShowPage, InfoBoxPlacement Placement)
{
    public bool ShowBorder => false;
    public bool ShowDateRow => ShowDate;
    public bool ShowAccountNumberRow => true;
    public bool ShowDebtorNumberRow => ShowCustomerNumber;
    public bool ShowBankAccountRow => ShowIban;
    public string ProcessedByLabel => CustomLabel;
    public bool LabelsEndWithColon => false;
}
