namespace DraftManager.Services;

/// <summary>A delivery that the platform offers for claiming; DraftCard.FromClaimOffer shows it.</summary>
public sealed class PlatformClaimOffer
{
    public string PublicId { get; set; } = string.Empty;
    public string? SellerName { get; set; }
    public string? SellerPartnerBulstat { get; set; }
    public int SellerDocumentNumber { get; set; }
    public int LineCount { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>A notice kept in the local store; times are the server's strings.</summary>
public sealed class LocalNotice
{
    public int Id { get; set; }
    public string? Title { get; set; }
    public string? Body { get; set; }
    public string? CreatedAtUtc { get; set; }
    public string? ExpiresAtUtc { get; set; }
    public string? FromTenantKey { get; set; }
    public string? FromName { get; set; }
    public string? FromBulstat { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
    public bool IsRead { get; set; }
}
