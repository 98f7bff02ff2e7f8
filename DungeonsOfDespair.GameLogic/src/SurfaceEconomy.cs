/*
 * Quotes and then carries out the player's dealings with shops, the healer, the library, dungeon
 * stations, the coin exchange and restoration contractors, in two steps. Prepare checks
 * eligibility and runs the whole transaction against copies of the inventory stacks and coin
 * balances. It stores the resulting contents, healing, magic, sold instance and restoration
 * contract under a fresh sequence id. Confirm takes that entry out and applies it to the world
 * only if eligibility still holds and a state stamp string is unchanged since the quote. Cancel
 * drops a quote, and at most 32 quotes are held at once.
 */
using System.Numerics;
namespace DungeonsOfDespair.GameLogic;
public sealed class SurfaceEconomy
{
    /// <summary>
    /// Source of the player, floor, interaction and station state that every price and eligibility
    /// check reads.
    /// </summary>
    private readonly WorldSession world;
    /// <summary>
    /// Outstanding quotes keyed by their quote id. Prepare adds them, and Confirm or Cancel removes
    /// them; once 32 are held, the smallest id is evicted first.
    /// </summary>
    private readonly Dictionary<long, Pending> pending = new();
    /// <summary>
    /// Counter for quote ids and for shop equipment instance ids; each quote increments it once,
    /// even one that later fails validation.
    /// </summary>
    private long sequence;
    /// <summary>
    /// Assembly-internal access to the counter; the next quote id is whatever value it holds plus
    /// one.
    /// </summary>
    internal long Sequence { get => sequence; set => sequence = value; }
    public bool HasPendingTransaction => pending.Count != 0;
    /// <summary>
    /// Equipment instances the smith would buy, those with positive resale, listed only where
    /// selling is allowed and empty elsewhere.
    /// </summary>
    public IReadOnlyList<EquipmentInstance> SaleInventory => CanUse(EconomyAction.Sell)
        ? world.Player.Inventory.Stacks.Where(s => s.Equipment is { } e && Rules.Resale(e) > 0).Select(s => s.Equipment!).ToArray()
        : Array.Empty<EquipmentInstance>();
    /// <summary>
    /// Gem-like stacks, meaning non-equipment stacks with positive gem resale; they are offered
    /// wherever selling equipment or books is allowed.
    /// </summary>
    public IReadOnlyList<LootStack> GemSaleInventory => CanUse(EconomyAction.SellGem)
        ? world.Player.Inventory.Stacks.Where(s => s.Equipment is null && Rules.GemResale(s.Definition) > 0).ToArray()
        : Array.Empty<LootStack>();
    public EconomyRules Rules { get; }
    public SurfaceEconomy(WorldSession world, EconomyRules rules) { this.world = world; Rules = rules; }

    /// <summary>
    /// Price table lookup: the great sorcerer interaction prices every sorcerer ring at 1,000,000
    /// lead and is checked before the floor. Floor 67 uses the citadel table, floor 34 the bazaar
    /// table, and every other floor the base rules.
    /// </summary>
    public IReadOnlyDictionary<string, BigInteger> PurchasePrices =>
        world.AvailableInteraction?.Id == "great-sorcerer"
            ? SorcererRings.Definitions.ToDictionary(r => r.Id, _ => (BigInteger)1_000_000)
            : world.CurrentFloor == 67 ? WhiteCitadel.Prices : world.CurrentFloor == 34 ? IvoryBazaar.Prices : Rules.PurchasePrices;

    /// <summary>
    /// Maps an action to the service name it needs: Buy, Sell and Repair go to the smith, Exchange
    /// to the exchange, and every other action to the healer.
    /// </summary>
    private static string Service(EconomyAction action) =>
        action is EconomyAction.Buy or EconomyAction.Sell or EconomyAction.Repair ? "smith" :
        (action == EconomyAction.Exchange ? "exchange" : "healer");
    /// <summary>
    /// Service that sells a given item id. Non-consumables come from the smith. Potions and
    /// complete-healing items come from the smith on floor 1 and the healer elsewhere. The
    /// ascension scroll comes from the smith on floor 1, and every other consumable from the
    /// library.
    /// </summary>
    private string PurchaseService(string id) => ConsumableCatalog.Definitions.TryGetValue(id, out var consumable)
        ? (SurvivalSupplies.IsPotion(consumable) ? (world.CurrentFloor == 1 ? "smith" : "healer")
        : consumable.Effect == ConsumableEffect.CompleteHealing ? (world.CurrentFloor == 1 ? "smith" : "healer")
        : id == "scroll_ascension" && world.CurrentFloor == 1 ? "smith" : "library") : "smith";
    private bool Eligible(EconomyAction action, string? itemId = null)
    {
        // Gem selling has no service of its own, so it is eligible exactly where equipment or book
        // selling is.
        if (action == EconomyAction.SellGem) return Eligible(EconomyAction.Sell) || Eligible(EconomyAction.SellBook);
        // Requires a living player and no active trial. Exclusive sorcerer ring purchases are
        // decided only by the world's once-per-character check. At the floor-67 citadel shop,
        // every action except station healing, station magic and restorations passes. Restorations
        // need a contractor, and station actions need a safe station. Otherwise, on floors 1 or
        // 34, the current interaction's service must match the service the action or item needs.
        // The floor-1 ascension scroll can also be bought at the library.
        bool appropriate = world.Player.IsAlive && !world.TrialActive && (itemId is not null && SorcererRings.IsExclusive(itemId) && action == EconomyAction.Buy ? world.CanBuySorcererRing(itemId) :
            ((world.CurrentFloor == 67 && world.AvailableInteraction?.Id == "citadel-shop") && action is not (EconomyAction.StationHealPartial or EconomyAction.StationHealFull or EconomyAction.StationMagicPartial or EconomyAction.StationMagicFull or EconomyAction.RestoreElectrical or EconomyAction.RestoreStructural or EconomyAction.RestoreRehabilitation or EconomyAction.RestoreAbyss) ||
            (action is EconomyAction.RestoreElectrical or EconomyAction.RestoreStructural or EconomyAction.RestoreRehabilitation or EconomyAction.RestoreAbyss ? world.AtContractor :
            IsStation(action) ? world.StationIsSafe() :
            world.CurrentFloor == 1 && action == EconomyAction.Buy && itemId == "scroll_ascension" && world.AvailableInteraction?.Id == "library" ||
            (world.CurrentFloor is 1 or 34 && IvoryBazaar.Service(world.AvailableInteraction?.Id ?? "") == (action == EconomyAction.Buy && itemId is not null ? PurchaseService(itemId) : action == EconomyAction.SellBook ? "library" : Service(action))))));
        return appropriate;
    }
    /// <summary>
    /// An item is offered only if the current price table lists it and buying that specific id is
    /// eligible here.
    /// </summary>
    public bool CanOffer(string id) => PurchasePrices.ContainsKey(id) && Eligible(EconomyAction.Buy, id);
    public bool CanUse(EconomyAction action) => Eligible(action);
    /// <summary>
    /// The seven station actions; they decide the station safety check and whether the floor
    /// healing multiplier applies.
    /// </summary>
    private static bool IsStation(EconomyAction action) => action is EconomyAction.StationHealPartial or EconomyAction.StationHealFull or
        EconomyAction.StationCureOne or EconomyAction.StationCureAll or EconomyAction.StationConsolidate or EconomyAction.StationMagicPartial or EconomyAction.StationMagicFull;
    /// <summary>
    /// Snapshot of everything a quote depends on, including rings bought, restoration and
    /// affliction stamps, turn, station, transitions, HP, MP, attributes, ring slots, equipped ids
    /// and every stack's quantity and durability. Stacks are sorted by id, so reordering alone does
    /// not change the stamp.
    /// </summary>
    private string Stamp()
    {
        var p = world.Player;
        return $"{string.Join(",", world.PurchasedSorcererRings)}|{world.RestorationStamp}|{p.AfflictionStamp}|{world.Current.TurnNumber}|{world.AvailableStation?.Id}|{world.TransitionRevision}|{p.State}|{p.CurrentHitpoints}|{p.MaximumHitpoints}|{p.CharacterLevel}|{p.CurrentMagicPoints}|{p.MaximumMagicPoints}|{p.EffectiveAttributes}|{string.Join(",", p.RingSlots)}|{p.Equipment.PrimaryId}|{p.Equipment.BackupId}|{p.Equipment.BodyId}|" +
            string.Join(";", p.Inventory.Stacks.OrderBy(s => s.Definition.Id).Select(s => $"{s.Definition.Id}:{s.Quantity}:{s.Equipment?.Durability}"));
    }

    public EconomyQuote Prepare(EconomyRequest request)
    {
        // Undefined or ineligible actions fail before an id is consumed, with id 0, price 0 and
        // the current weight.
        if (!Enum.IsDefined(request.Action) || !Eligible(request.Action, request.ItemId)) return new EconomyQuote(0, false, "Visit the appropriate service while alive. Dungeon stations require no nearby or pursuing creatures.", 0, world.Player.Inventory.WeightGrams);
        // All work happens on copies, contents and coins; the real inventory is untouched until
        // Confirm. The before balances are kept for the summary.
        var p = world.Player; var contents = p.Inventory.Stacks.ToList(); var coins = CoinTransactions.Balances(p.Inventory); var before = coins.ToArray(); BigInteger price = 0; int healing = 0, magic = 0; string? sold = null;
        RestorationSave? contract = null;
        long id = ++sequence;
        // Every validation failure below throws ArgumentException, which the catch turns into a
        // failed quote without adding anything to pending.
        try
        {
            string summary;
            switch (request.Action)
            {
                case EconomyAction.Buy:
                    // Purchases must number 1 to 100.
                    if (request.PurchaseQuantity is < 1 or > 100) throw new ArgumentException("Choose a whole purchase quantity from 1 to 100.");
                    if (request.ItemId is null || !PurchasePrices.TryGetValue(request.ItemId, out price)) throw new ArgumentException("That equipment is not for sale.");
                    // The total is the unit price times the quantity, so 3 at 40 lead gives 120
                    // lead.
                    BigInteger unitPrice = price; price *= request.PurchaseQuantity;
                    if (ConsumableCatalog.Definitions.TryGetValue(request.ItemId, out var consumable))
                    {
                        // Consumables merge into one stack: the existing stack is removed and
                        // replaced with the summed quantity, so holding 2 and buying 3 gives a
                        // single stack of 5.
                        var existing = contents.FirstOrDefault(s => s.Definition.Id == request.ItemId);
                        if (existing is not null) contents.Remove(existing);
                        contents.Add(new LootStack(consumable.Item, (existing?.Quantity ?? 0) + request.PurchaseQuantity));
                        summary = $"Buy {request.PurchaseQuantity} × {consumable.Item.Name} · unit {unitPrice} lead · total {price} lead. {consumable.Description}";
                    }
                    else
                    {
                        var def = EquipmentCatalog.Definitions[request.ItemId];
                        if (SorcererRings.IsExclusive(def.Id))
                        {
                            // Exclusive rings are bought singly and only while the world allows
                            // it; their instance id comes from SorcererRings, not from the
                            // sequence.
                            if (request.PurchaseQuantity != 1 || !world.CanBuySorcererRing(def.Id)) throw new ArgumentException("Only one purchase per character is permitted.");
                            contents.Add(new EquipmentInstance(SorcererRings.Instance(def.Id), def).AsLoot());
                            summary = $"Buy {def.Name} for exactly 1 gold (1,000,000 lead). Once per character; no resale. {def.MagicalProperties}";
                            break;
                        }
                        // Other equipment must be ordinarily acquirable, and rings are refused
                        // except ring_strength.
                        if (!def.OrdinaryAcquisition || def.Kind == EquipmentKind.Ring && def.Id != "ring_strength") throw new ArgumentException("That item is not sold here.");
                        // One instance per unit. The first reuses the quote id and each further
                        // unit advances the sequence, so quote 5 buying 3 yields shop-5, shop-6
                        // and shop-7, and the next quote gets id 8.
                        for (int i = 0; i < request.PurchaseQuantity; i++) contents.Add(new EquipmentInstance($"shop-{(i == 0 ? id : ++sequence)}", def).AsLoot());
                        summary = $"Buy {request.PurchaseQuantity} × {def.Name} · unit {unitPrice} lead · total {price} lead. Full condition; carried, not equipped.";
                    }
                    break;
                case EconomyAction.SellGem:
                {
                    var stack = contents.FirstOrDefault(s => s.Definition.Id == request.ItemId);
                    if (stack is null || stack.Equipment is not null || Rules.GemResale(stack.Definition) <= 0) throw new ArgumentException("Choose an ordinary collectible gem you own.");
                    if (request.Quantity <= 0 || request.Quantity > stack.Quantity) throw new ArgumentException("Choose a positive whole gem quantity that you own.");
                    // A negative price means the player is paid: 4 gems at 25 lead gives a price
                    // of -100, which the deduction below adds to the coins.
                    price = -Rules.GemResale(stack.Definition) * request.Quantity;
                    contents.Remove(stack);
                    // A partial sale puts back a copy of the stack with the remaining quantity.
                    if (stack.Quantity > request.Quantity) contents.Add(stack with { Quantity = stack.Quantity - request.Quantity });
                    summary = $"Sell {request.Quantity} × {stack.Definition.Name} · receive {-price} lead total ({Rules.GemResale(stack.Definition)} lead each). Remaining: {stack.Quantity - request.Quantity}.";
                    break;
                }
                case EconomyAction.SellBook:
                    // Only LearnSpell consumables listed in the base rules prices qualify,
                    // whatever table the current floor uses.
                    if (request.ItemId is null || !ConsumableCatalog.Definitions.TryGetValue(request.ItemId, out var book) || book.Effect != ConsumableEffect.LearnSpell ||
                        !Rules.PurchasePrices.TryGetValue(request.ItemId, out var listed)) throw new ArgumentException("The library only buys ordinary spellbooks.");
                    var owned = contents.FirstOrDefault(s => s.Definition.Id == request.ItemId);
                    if (owned is null || owned.Quantity < 1) throw new ArgumentException("You do not own that book.");
                    // The refund is half the listed price, rounded down by integer division, so 75
                    // gives 37 and a price of 1 gives 0, which is refused.
                    BigInteger refund = listed / 2;
                    if (refund <= 0) throw new ArgumentException("That book has no resale value.");
                    contents.Remove(owned);
                    // Exactly one copy is sold; any further copies stay as a smaller stack.
                    if (owned.Quantity > 1) contents.Add(new LootStack(owned.Definition, owned.Quantity - 1));
                    price = -refund;
                    summary = $"Sell ONE {book.Item.Name} for {refund} lead. Remaining copies: {owned.Quantity - 1}. Learned spells are retained.";
                    break;
                case EconomyAction.Sell:
                    // Finds the first stack whose definition id matches and removes it whole. The
                    // instance id is recorded so Confirm can clear it from equipment and ring
                    // slots.
                    var stack2 = contents.FirstOrDefault(s => s.Definition.Id == request.ItemId); var item = stack2?.Equipment;
                    if (item is null) throw new ArgumentException("Choose equipment you own. Fists cannot be sold.");
                    var resale = Rules.Resale(item); if (resale <= 0) throw new ArgumentException("The merchant refuses this item: no resale value remains.");
                    price = -resale; sold = item.InstanceId; contents.Remove(stack2!);
                    summary = $"Sell {item.Definition.Name} [{item.InstanceId}] for {resale} lead. Any equipped slot will be cleared.";
                    break;
                case EconomyAction.Repair:
                    // Only the price is computed here; contents stay as they are, and the
                    // durability reset happens in Confirm.
                    var candidate = contents.FirstOrDefault(s => s.Definition.Id == request.ItemId)?.Equipment;
                    if (candidate is null || candidate.Definition.Kind == EquipmentKind.Ring) throw new ArgumentException("Choose a carried weapon or armor to repair.");
                    price = Rules.RepairPrice(candidate);
                    if (price <= 0) throw new ArgumentException("That item is already at full durability. No charge.");
                    summary = $"Repair {candidate.Definition.Name} [{candidate.InstanceId}] from {candidate.Durability}/{candidate.Definition.MaximumDurability} to full durability for {price} lead. Equipped slots remain unchanged.";
                    break;
                case EconomyAction.Exchange:
                    // Exchange produces new balances directly and is exempt from the price
                    // deduction below. The summary reports how many target coins were gained.
                    var target = CoinTransactions.Exchange(coins, request.From, request.To, request.Quantity);
                    summary = $"Exchange {request.Quantity} {request.From} coins for {target[(int)request.To] - coins[(int)request.To]} {request.To} coins. No fee."; coins = target.ToArray();
                    break;                case EconomyAction.RestoreAbyss:
                {
                    // The contract is only prepared here. The world accepts it in Confirm, so an
                    // unconfirmed quote commits nothing.
                    contract = world.PrepareRestorationContract(3); price = 5_000_000;
                    summary = "DEEP REHABILITATION · Levels 68–98. Total prepaid 50,000 copper / 5,000,000 lead / 5 gold. 31 floors, 50 moves each, 1,550 moves total. Shared crew skips living creatures. Electrical and structural repairs together, original masonry preserved, sinkholes permanently filled. Full restoration includes structural repairs, lighting, environmental cleanup, and elevator repairs. All work is included in the quoted price.";
                    break;
                }
                case EconomyAction.RestoreRehabilitation:
                {
                    contract = world.PrepareRestorationContract(2); price = 3_000_000;
                    summary = "COMPLETE DUNGEON REHABILITATION · Levels 35–65, 31 floors. Total prepaid: 30,000 copper (3,000,000 lead / 3 gold). 75 successful moves per floor; 2,325 eligible moves total. Shared crew skips living creatures and retains per-floor progress. Repair lights, masonry, decay and water damage; permanently fill sinkholes while preserving regional architecture, creatures and loot. Full restoration includes structural repairs, lighting, environmental cleanup, and elevator repairs. All work is included in the quoted price.";
                    break;
                }
                case EconomyAction.RestoreElectrical:
                case EconomyAction.RestoreStructural:
                {
                    bool structural = request.Action == EconomyAction.RestoreStructural;
                    // Structural work costs 1,000,000 lead and electrical work 500,000.
                    contract = world.PrepareRestoration(structural); price = structural ? 1_000_000 : 500_000;
                    summary = $"{(structural ? "Structural" : "Electrical")} restoration · Levels 2–32 inclusive (31 floors).\nTotal prepaid for all 31 floors: {(structural ? "10,000 copper (1,000,000 lead or 1 gold)" : "5,000 copper (500,000 lead or 50 silver)")}.\n{(structural ? 200 : 100)} successful walking moves per floor; {(structural ? 6200 : 3100)} total. Hire before clearance. The shared crew skips uncleared floors and returns when safe, retaining individual floor progress. Renewed enemies never reverse repairs; no further fee. No credit for turning, menus, resting or travel. Structural restoration repairs damaged masonry, eliminates mold and water damage, and permanently fills sinkholes while preserving the original architecture, loot, and creatures. Electrical work alone does not repair sinkholes. No floor regeneration.{(structural ? " Structural restoration includes restoring existing elevators to reliable working order. Elevator repairs are included in the quoted price." : "")}";
                    break;
                }
                case EconomyAction.StationCureOne:
                case EconomyAction.StationCureAll:
                    // Cures need at least one active affliction. CureOne also needs ItemId to
                    // parse to an AfflictionKind that is currently active. The prices are flat:
                    // 750 for one and 2000 for all.
                    var afflictions = p.Afflictions; if (afflictions.Count == 0) throw new ArgumentException("No active afflictions. No charge.");
                    if (request.Action == EconomyAction.StationCureOne && (!Enum.TryParse(request.ItemId, out AfflictionKind selected) || !afflictions.Any(a => a.Kind == selected))) throw new ArgumentException("That condition is not active. No charge.");
                    price = request.Action == EconomyAction.StationCureOne ? 750 : 2000; summary = $"Active conditions:\n{p.AfflictionSummary}\nTreatment: cure {(request.Action == EconomyAction.StationCureOne ? request.ItemId : string.Join(", ", afflictions.Select(a => a.Kind)))} · total {price} lead. No time passes.";
                    break;
                case EconomyAction.StationConsolidate:
                    // Re-expresses the total coin value as the canonical coin set and refuses if
                    // that would weigh more. An already-canonical purse still gets a quote, with a
                    // no-change note. Like Exchange, it skips the deduction.
                    var exact = CoinTransactions.Canonical(CoinTransactions.Value(coins));
                    var oldCoinWeight = contents.Where(s => s.Definition.Category == ItemCategory.Currency).Aggregate(BigInteger.Zero, (sum, s) => sum + s.WeightGrams);
                    var newCoinWeight = exact.Aggregate(BigInteger.Zero, (sum, n) => sum + Currency.Weight(n));
                    if (newCoinWeight > oldCoinWeight) throw new ArgumentException("Exchange would increase coin weight. Your money is unchanged.");
                    summary = $"Free coin exchange · no fee. Coin weight: {oldCoinWeight} → {newCoinWeight} g. Total carried-weight reduction: {oldCoinWeight - newCoinWeight} g.";
                    if (coins.SequenceEqual(exact)) summary += " Already fully consolidated; no change.";
                    coins = exact; break;
                case EconomyAction.StationMagicPartial:
                case EconomyAction.StationMagicFull:
                {
                    if (p.MagicRules is null) throw new ArgumentException("Magic is not available.");
                    int missing = p.MaximumMagicPoints - p.CurrentMagicPoints;
                    if (missing <= 0) throw new ArgumentException("Your MP is already full. No charge.");
                    // The per-MP price depends on the current floor's healing multiplier.
                    BigInteger stationMagicUnit = Rules.StationMagicUnitPrice(world.DungeonFeatures.Rules.HealingMultiplier(world.CurrentFloor));
                    // Full restores all missing MP. Partial is capped by PartialHealHitpoints and
                    // by how many MP the coins can pay for. For example, 30 missing, a cap of 20
                    // and 150 lead at 10 per MP give min(20, 15) = 15.
                    magic = request.Action == EconomyAction.StationMagicFull ? missing :
                        (int)BigInteger.Min(Math.Min(missing, Rules.PartialHealHitpoints), CoinTransactions.Value(coins) / stationMagicUnit);
                    // Reaching zero stops the quote, and the message includes the unit price.
                    if (magic == 0) throw new ArgumentException($"Insufficient funds: one MP costs {stationMagicUnit} lead. Nothing charged.");
                    price = (BigInteger)magic * stationMagicUnit;
                    summary = $"Missing MP: {missing} · unit price: {stationMagicUnit} lead per MP · restore {magic} MP · total {price} lead ({p.CurrentMagicPoints} → {p.CurrentMagicPoints + magic} MP).";
                    break;
                }
                case EconomyAction.RecoverMagic:
                {
                    var magicRules = p.MagicRules; if (magicRules is null) throw new ArgumentException("Magic is not available.");
                    // Restores up to RecoveryPoints, limited to the missing MP. It is not capped
                    // by funds, so a shortfall fails at the deduction below.
                    magic = Math.Min(magicRules.RecoveryPoints, p.MaximumMagicPoints - p.CurrentMagicPoints);
                    if (magic == 0) throw new ArgumentException("Your MP is already full. No charge.");
                    price = (BigInteger)magic * magicRules.LeadPerPoint; summary = $"Restore {magic} MP for {price} lead. No time passes."; break;
                }
                default:
                    // Every action not matched above is treated as healing.
                    int hpNeeded = p.MaximumHitpoints - p.CurrentHitpoints;
                    // Partial heals are capped by PartialHealHitpoints and full heals take all
                    // missing HP, so 50 missing with a cap of 20 heals 20.
                    healing = Math.Min(hpNeeded, request.Action is EconomyAction.HealPartial or EconomyAction.StationHealPartial ? Rules.PartialHealHitpoints : int.MaxValue);
                    if (healing == 0) throw new ArgumentException("You are already fully healed. No charge.");
                    // The floor multiplier applies only at stations; elsewhere the factor is 1.
                    int feature = IsStation(request.Action) ? world.DungeonFeatures.Rules.HealingMultiplier(world.CurrentFloor) : 1;
                    // Full heals are priced by FullHealingPrice using level and multiplier.
                    // Partial heals are linear, so 20 HP at 5 lead with a multiplier of 2 costs
                    // 200 lead.
                    price = request.Action is EconomyAction.HealFull or EconomyAction.StationHealFull ? Rules.FullHealingPrice(healing, p.CharacterLevel, feature) :
                        (BigInteger)healing * Rules.LeadPerHitpoint * feature;
                    summary = $"Missing HP: {p.MaximumHitpoints - p.CurrentHitpoints} · base unit price: {(BigInteger)Rules.LeadPerHitpoint * feature} lead per HP · full healing multiplier: ({p.CharacterLevel}+9)/10, rounded up. Restore {healing} HP for {price} lead ({p.CurrentHitpoints} → {p.CurrentHitpoints + healing} HP).";
                    break;
            }
            if (request.Action is not EconomyAction.Exchange and not EconomyAction.StationConsolidate)
            {
                // Pays from total coin value and re-expresses the remainder as canonical coins; a
                // negative price raises the remainder.
                var remaining = CoinTransactions.Value(coins) - price;
                if (remaining < 0) throw new ArgumentException($"Insufficient funds: need {price} lead; you have {CoinTransactions.Value(coins)} lead in coins.");
                coins = CoinTransactions.Canonical(remaining);
            }
            // Rebuilds the simulated inventory with the new coins. A LootPile is constructed from
            // it and discarded.
            var contentsAfter = CoinTransactions.ReplaceCoins(contents, coins); _ = new LootPile(contentsAfter);
            var total = contentsAfter.Aggregate(BigInteger.Zero, (total, s) => total + s.WeightGrams);
            // Cure quotes use the capacity the player would have after the cure, where null means
            // all afflictions; other actions use current capacity.
            var after = request.Action is EconomyAction.StationCureOne or EconomyAction.StationCureAll ? p.CapacityAfterCure(request.Action == EconomyAction.StationCureAll ? null : Enum.Parse<AfflictionKind>(request.ItemId!)) : p.CarryingCapacityGrams;
            // Selling a worn ring_strength drops capacity to what strength minus one allows. The
            // ring is identified in the live inventory, since the simulated contents no longer
            // hold it.
            if (sold is not null && p.RingSlots.Contains(sold) && p.Inventory.Find(sold)?.Equipment?.Definition.Id == "ring_strength") after = p.Carrying.Capacity(p.EffectiveAttributes.Strength - 1, p.EffectiveAttributes.Agility);
            summary += $"\nCoins before: {Describe(before)}\nCoins after: {Describe(coins)}\nWeight: {p.Inventory.WeightGrams} → {total} / {after} g after transaction.";
            // Overweight results are still quoted, with a warning.
            if (!p.CanCarry(total, after)) summary += "\nOVERWEIGHT: walking/travel will be blocked. You can still discard or exchange coins.";
            // A strength ring purchase that exceeds current carrying capacity is refused outright.
            if (request.Action == EconomyAction.Buy && request.ItemId == "ring_strength" && !p.CanCarry(total)) throw new ArgumentException("This ring purchase exceeds your current carrying capacity. Make room before buying.");
            var quote = new EconomyQuote(id, true, summary, price, total);
            // Enforces the 32-quote cap by evicting the smallest, and so oldest, id.
            if (pending.Count >= 32) pending.Remove(pending.Keys.Min());
            // The stamp is taken now; Confirm requires an identical stamp.
            pending.Add(id, new Pending(request, Stamp(), contentsAfter, healing, sold, quote, magic, contract));
            return quote;
        }
        catch (ArgumentException ex) { return new EconomyQuote(0, false, ex.Message, 0, p.Inventory.WeightGrams); }
    }

    public EconomyResult Confirm(long id)
    {
        // Quotes are single-use: the entry is removed before any check, so even a rejected
        // confirmation consumes it.
        if (!pending.Remove(id, out var transaction)) return new EconomyResult(false, "This confirmation was already used, cancelled, or expired. Nothing changed.");
        // Eligibility and the stamp are rechecked, so any change in location, turn, stats or
        // inventory since the quote invalidates it.
        if (!Eligible(transaction.Request.Action, transaction.Request.ItemId) || Stamp() != transaction.Stamp) return new EconomyResult(false, "Your state or service location changed. Request a fresh quote; nothing was charged.");
        // Installs the precomputed contents, coins included, before the side effects below, which
        // look items up in the new inventory.
        world.Player.Inventory.ReplaceContents(transaction.Contents);
        if (transaction.Request.Action == EconomyAction.Buy && transaction.Request.ItemId is { } sorcerer && SorcererRings.IsExclusive(sorcerer)) world.RecordSorcererPurchase(sorcerer);
        if (transaction.Restoration is { } restorationContract) world.AcceptRestoration(restorationContract);
        // The repaired instance is found by the requested id in the just-installed contents, which
        // still hold the carried item.
        if (transaction.Request.Action == EconomyAction.Repair) world.Player.Inventory.Find(transaction.Request.ItemId!)!.Equipment!.Repair();
        // A sold instance is cleared from equipment and ring slots, since its stack is already
        // gone from the inventory.
        if (transaction.SoldId is not null) { world.Player.Equipment.Remove(transaction.SoldId); world.Player.RemoveRing(transaction.SoldId); }
        if (transaction.Healing > 0) world.Player.RestoreHitpoints(transaction.Healing);
        if (transaction.Magic > 0) world.Player.RestoreMagicPoints(transaction.Magic);
        string cureText = "";
        if (transaction.Request.Action is EconomyAction.StationCureOne or EconomyAction.StationCureAll)
        {
            // CureAll targets the afflictions present now; the matching stamp means these are the
            // ones that were quoted.
            var targets = transaction.Request.Action == EconomyAction.StationCureOne ? new[] { Enum.Parse<AfflictionKind>(transaction.Request.ItemId!) } : world.Player.Afflictions.Select(a => a.Kind).ToArray();
            cureText = world.Player.CureAfflictions(targets);
        }
        return new EconomyResult(true, $"Completed. {cureText}\n" + transaction.Quote.Description);
    }
    /// <summary>
    /// Unknown or already-used ids are ignored.
    /// </summary>
    public void Cancel(long id) => pending.Remove(id);
    /// <summary>
    /// Lists one entry per Denomination, reading coins at each enum value's index, so the list
    /// needs an entry for every denomination.
    /// </summary>
    public static string Describe(IReadOnlyList<BigInteger> coins) => string.Join(" · ", Enum.GetValues<Denomination>().Select(d => $"{d} {coins[(int)d]}"));
    /// <summary>
    /// Everything Confirm needs to replay a quote, plus the stamp it must match.
    /// </summary>
    private sealed record Pending(EconomyRequest Request, string Stamp, IReadOnlyList<LootStack> Contents, int Healing, string? SoldId, EconomyQuote Quote, int Magic = 0, RestorationSave? Restoration = null);
}
