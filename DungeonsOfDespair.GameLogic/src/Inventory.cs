/*
 * Sorts loot stacks into inventory sections and keeps a separate focus-and-scroll bookmark for
 * each section while browsing. Filtering and labelling both depend on the same section rule, so a
 * stack is always listed under the section whose label is shown.
 */
namespace DungeonsOfDespair.GameLogic;

public static class InventoryCategories
{
    /// <summary>
    /// Equipment kind takes precedence over any explicit section, so a weapon that has a Section
    /// set still goes to Weapons. Equipment of any other kind falls through to the section rule
    /// below.
    /// </summary>
    public static InventorySection For(LootStack item)
    {
        if (item.Equipment?.Definition.Kind is { } kind)
        {
            switch (kind)
            {
                case EquipmentKind.Weapon: return InventorySection.Weapons;
                case EquipmentKind.BodyArmor: return InventorySection.Armor;
                case EquipmentKind.Ring: return InventorySection.Rings;
            }
        }
        // An explicit section wins. Otherwise a catalogued consumable goes to Books / Scrolls, and
        // everything else goes to Other.
        return item.Definition.Section ?? (ConsumableCatalog.Definitions.ContainsKey(item.Definition.Id) ? InventorySection.BooksScrolls : InventorySection.Other);
    }

    public static string Label(InventorySection section) => section == InventorySection.BooksScrolls ? "Books / Scrolls" : section.ToString();
    /// <summary>
    /// All passes every stack through. ToArray takes a snapshot, so later changes to the source do
    /// not alter the returned list.
    /// </summary>
    public static IReadOnlyList<LootStack> Filter(IEnumerable<LootStack> items, InventorySection section) =>
        items.Where(i => section == InventorySection.All || For(i) == section).ToArray();
}

public sealed class InventoryBrowseState
{
    /// <summary>
    /// A section that has never been remembered reads as (null, 0) through GetValueOrDefault.
    /// </summary>
    private readonly Dictionary<InventorySection, (string? Focus, int Scroll)> bookmarks = new();
    public InventorySection Section { get; private set; }
    public (string? Focus, int Scroll) Bookmark => bookmarks.GetValueOrDefault(Section);
    /// <summary>
    /// Writes under the current Section, so call Select before Remember. A negative scroll is
    /// clamped to 0.
    /// </summary>
    public void Remember(string? focus, int scroll) => bookmarks[Section] = (focus, Math.Max(0, scroll));
    public void Select(InventorySection section)
    {
        // Rejects integers cast to the enum that name no member.
        if (!Enum.IsDefined(section)) throw new ArgumentOutOfRangeException(nameof(section));
        Section = section;
    }
}
