/*
 * Plain holder for one reference-table row; every string field starts empty rather than null, so
 * callers need no null checks.
 */
namespace DraftManager.Models
{
    /// <summary>Ред от справочна таблица.</summary>
    public sealed class MicroinvestRefRow
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Bulstat { get; set; } = string.Empty;
        public string TaxNo { get; set; } = string.Empty;
    }
}
