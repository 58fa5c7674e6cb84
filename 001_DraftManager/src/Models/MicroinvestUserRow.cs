/*
 * Holds one operator; CodeDisplay turns code 0 or below into an empty string, while code 7 shows
 * "7".
 */
namespace DraftManager.Models
{
    /// <summary>Потребител (оператор).</summary>
    public sealed class MicroinvestUserRow
    {
        public int Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public int Code { get; set; }

        public bool Deleted { get; set; }

        public string CodeDisplay =>
            Code <= 0 ? string.Empty : Code.ToString();
    }
}
