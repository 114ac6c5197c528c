// Stand-in for the vendor licence client. The licence service always refuses here, so every
// Entitlement is the free trial and every export is capped at TrialRowLimit rows.
namespace DalviRo.Licensing;

/// <summary>What the licence service granted: here always the free trial.</summary>
public sealed class Entitlement
{
    internal Entitlement() { }

    public bool IsTrial => true;
}

public static class LicenseClient
{
    /// <summary>Asks the licence service for this machine's entitlement. It refuses, so the
    /// answer is the free trial.</summary>
    public static Entitlement Acquire() => new Entitlement();
}

/// <summary>How many of the requested rows an entitlement lets one export write.</summary>
public sealed class ExportAllowance
{
    public const int TrialRowLimit = 50;

    public int Allowed { get; private set; }
    public bool IsTruncated { get; private set; }
    public string Message { get; private set; } = "";

    public static ExportAllowance For(Entitlement entitlement, int requestedRows, string unitWords, string scopeWord)
    {
        var allowance = new ExportAllowance { Allowed = Math.Min(Math.Max(requestedRows, 0), TrialRowLimit) };
        allowance.IsTruncated = allowance.Allowed < requestedRows;
        if (allowance.IsTruncated)
            allowance.Message = $"The free trial exports up to {TrialRowLimit} {unitWords} per {scopeWord}. " +
                                $"This {scopeWord} has {requestedRows:N0} {unitWords}; the first {allowance.Allowed} were written.";
        return allowance;
    }
}
