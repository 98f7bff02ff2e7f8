/*
 * Builds and runs an in-game inventory overlay showing player stats, coin and weight totals, one
 * tab per inventory section, a column of carried items and a column of loot on the player's
 * current square. Every action (equip, discard, collect, use, destroy) goes through the
 * CombatEncounter or the player. Refresh then rebuilds both columns from scratch and
 * ContentsChanged is raised. While a consumable use or a broken-weapon destruction awaits
 * confirmation, a pane replaces the columns and tabs; useToken and pendingDestruction hold that
 * state. Because rebuilding frees the old controls, RememberBrowse bookmarks focus and scroll, and
 * RestoreBrowse reapplies them two frames later. _Ready must run first, since it assigns the
 * control fields.
 */
using Godot;
using Vector2 = Godot.Vector2;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using DungeonsOfDespair.GameLogic;

namespace DungeonsOfDespair;

public partial class InventoryPanel : CanvasLayer
{
	/// <summary>
	/// Source of the player, the ground loot and every game action this panel triggers.
	/// </summary>
	private readonly CombatEncounter encounter;
	private Control overlay = null!;
	/// <summary>
	/// The fields declared with null! are assigned in _Ready and used by every other member.
	/// </summary>
	private Label playerStats = null!, coins = null!, totals = null!, message = null!;
	private VBoxContainer carried = null!, ground = null!;
	private HBoxContainer columns = null!;
	private TabBar tabs = null!;
	/// <summary>
	/// Holds the selected section and the bookmark (name of the focused carried control plus
	/// vertical scroll) that survives rebuilds.
	/// </summary>
	private readonly InventoryBrowseState browsing = new();
	/// <summary>
	/// True from the start of Refresh until RestoreBrowse finishes; while it is set, RememberBrowse
	/// does nothing, so a half-built column cannot overwrite the bookmark.
	/// </summary>
	private bool rebuilding;
	/// <summary>
	/// Incremented by each Refresh so that only the newest pending RestoreBrowse applies focus and
	/// scroll.
	/// </summary>
	private int refreshVersion;
	private VBoxContainer destruction = null!;
	private Label destructionText = null!;
	/// <summary>
	/// Instance id of the broken weapon awaiting destruction; non-null means the destruction pane
	/// is showing and section switching is blocked.
	/// </summary>
	private string? pendingDestruction;
	private VBoxContainer useConfirmation = null!;
	private Label useText = null!;
	/// <summary>
	/// Token from encounter.PrepareConsumable; zero means no use is pending, nonzero means the
	/// use-confirmation pane is showing.
	/// </summary>
	private long useToken;
	public event Action<long>? UseRequested;
	/// <summary>
	/// Column places carried inside a ScrollContainer, so its parent is the scroll whose position
	/// is saved and restored.
	/// </summary>
	private ScrollContainer CarriedScroll => (ScrollContainer)carried.GetParent();

	public InventorySection SelectedSection => browsing.Section;
	public bool IsOpen => overlay.Visible;
	public event Action? ContentsChanged;
	public event Action<IReadOnlyList<LootStack>>? RewardsCollected;

	/// <summary>
	/// Layer 5 draws the panel above canvas layers with lower numbers.
	/// </summary>
	public InventoryPanel(CombatEncounter encounter)
	{ this.encounter = encounter; Layer = 5; Name = "InventoryPanel"; }

	public override void _Ready()
	{
		overlay = new Control { Name = "InventoryOverlay" };
		AddChild(overlay);
		var body = MenuUi.Card(overlay, new Vector2(1040, 640), false);
		// The casts rely on MenuUi.Card nesting body in a MarginContainer inside a PanelContainer;
		// the card is then stretched to full screen with a 20 px inset.
		var card = (PanelContainer)body.GetParent().GetParent();
		card.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		card.OffsetLeft = 20; card.OffsetTop = 20; card.OffsetRight = -20; card.OffsetBottom = -20;
		var margin = (MarginContainer)body.GetParent();
		foreach (var side in new[] { "left", "right", "top", "bottom" })
			margin.AddThemeConstantOverride("margin_" + side, 16);
		body.AddThemeConstantOverride("separation", 8);
		var header = new HBoxContainer();
		var title = MenuUi.Text("Inventory & ground loot", 28, true);
		title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		header.AddChild(title);
		var close = MenuUi.Button("CloseInventory", "Return to dungeon  ·  Esc");
		close.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
		close.FocusMode = Control.FocusModeEnum.All;
		close.Pressed += Close;
		header.AddChild(close);
		body.AddChild(header);
		playerStats = Text(""); body.AddChild(playerStats);
		coins = Text(""); body.AddChild(coins);
		totals = Text(""); body.AddChild(totals);
		tabs = new TabBar { Name = "InventoryTabs", FocusMode = Control.FocusModeEnum.All };
		// Tabs are added in enum order, so a tab index cast to InventorySection gives its section,
		// as the TabChanged handler and SelectSection both assume.
		foreach (InventorySection section in Enum.GetValues<InventorySection>())
			tabs.AddTab(InventoryCategories.Label(section));
		tabs.TabChanged += index => SelectSection((InventorySection)index);
		body.AddChild(tabs);
		columns = new HBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		columns.AddThemeConstantOverride("separation", 28);
		body.AddChild(columns);
		carried = Column(columns, "Carried items & coins");
		ground = Column(columns, "On your current square");
		destruction = new VBoxContainer
		{ Visible = false, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		body.AddChild(destruction);
		destructionText = Text(""); destruction.AddChild(destructionText);
		var confirm = MenuUi.Button("ConfirmDestroy", "Destroy permanently");
		confirm.FocusMode = Control.FocusModeEnum.All;
		// pendingDestruction is copied before CancelDestruction clears it. The inventory is then
		// checked again for a broken weapon with that id before exactly one is discarded.
		confirm.Pressed += () => { var doomed = pendingDestruction; CancelDestruction();
			if (doomed is not null && encounter.Player.Inventory.Stacks.Any(s => s.Definition.Id == doomed
				&& s.Equipment?.IsBroken == true && s.Equipment.Definition?.Kind == EquipmentKind.Weapon)) Discard(doomed, 1); };
		destruction.AddChild(confirm);
		var cancel = MenuUi.Button("CancelDestroy", "Cancel");
		cancel.FocusMode = Control.FocusModeEnum.All;
		cancel.Pressed += CancelDestruction; destruction.AddChild(cancel);
		useConfirmation = new VBoxContainer { Visible = false,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		body.AddChild(useConfirmation);
		useText = Text(""); useConfirmation.AddChild(useText);
		var consumeConfirm = MenuUi.Button("ConfirmConsumable", "Confirm activation");
		consumeConfirm.FocusMode = Control.FocusModeEnum.All;
		// The token is zeroed before UseRequested is raised, so a second press cannot send the
		// same request twice.
		consumeConfirm.Pressed += () => { var request = useToken; useToken = 0;
			if (request != 0) UseRequested?.Invoke(request); };
		useConfirmation.AddChild(consumeConfirm);
		var consumeCancel = MenuUi.Button("CancelConsumable", "Cancel");
		consumeCancel.FocusMode = Control.FocusModeEnum.All;
		consumeCancel.Pressed += CancelUse; useConfirmation.AddChild(consumeCancel);
		message = Text("Loot is collected on entry. Discarded items stay here until you re-enter or collect them explicitly.");
		message.Name = "CollectionMessage";
		message.CustomMinimumSize = new Vector2(0, 36);
		body.AddChild(message);
		body.AddChild(Text("Tabs: [ / ] or Ctrl+Tab · Tab/Shift+Tab: actions · Enter: activate · Esc: return"));
		// The overlay stays hidden until Toggle opens it.
		overlay.Hide();
	}

	public void Toggle()
	{
		if (IsOpen) Close();
		else
		{
			// Opening resets the message and rebuilds the columns, then gives focus to the tab bar
			// so keyboard navigation starts there.
			message.Text = "Loot is collected on entry. Discarded items stay here until you re-enter or collect them explicitly.";
			Refresh();
			overlay.Show(); tabs.GrabFocus();
		}
	}

	/// <summary>
	/// Pending confirmations are cancelled before hiding, so a reopened panel never shows a stale
	/// pane.
	/// </summary>
	public void Close() { CancelUse(); CancelDestruction(); overlay.Hide(); }

	private void CancelUse()
	{
		useToken = 0;
		// The encounter is told to cancel even when no token is held, and the columns and tabs are
		// restored in every case.
		encounter.CancelConsumable();
		useConfirmation.Hide(); columns.Show(); tabs.Show();
	}

	private void AskUse(string id)
	{
		// The bookmark is saved first. CancelUse then drops any use prepared earlier, so only one
		// preparation is ever outstanding.
		RememberBrowse(); CancelUse();
		var unusable = encounter.ConsumableIneligibility(id);
		// A non-null ineligibility reason is shown in the message line and no confirmation pane
		// opens; a zero token from PrepareConsumable likewise ends quietly.
		if (unusable is not null) { message.Text = unusable; return; }
		useToken = encounter.PrepareConsumable(id);
		if (useToken == 0) return;
		var definition = ConsumableCatalog.Definitions[id];
		// Books with the KnownSpell effect are worded as "Learn from" and described as reusable;
		// every other consumable is worded as a scroll consumed on success.
		useText.Text = $"{(definition.Effect == ConsumableEffect.KnownSpell ? "Learn from" : "Use")} one {definition.Item.Name}?\n{definition.Description}\n{(definition.Effect == ConsumableEffect.KnownSpell ? "Reusable book: retained after reading. No MP or enemy turn." : "No MP cost. One scroll is consumed only on success.")}";
		columns.Hide(); tabs.Hide(); useConfirmation.Show();
		useConfirmation.GetNode<Button>("ConfirmConsumable").GrabFocus();
	}

	public void ConsumableResult(ConsumableUseResult result)
	{
		// Only a success with no spell id and no transport keeps the panel open. Any other success
		// closes the whole panel, while a failure just returns to the columns. Example: success
		// with SpellId set gives activeDialog false, so Close runs.
		var activeDialog = result.Success && result.SpellId is null && !result.Transported;
		if (result.Success && !activeDialog) Close();
		else CancelUse();
		message.Text = result.Message;
		Refresh();
		ContentsChanged?.Invoke();
	}

	/// <summary>
	/// Clears the pending id and swaps the destruction pane back for the columns and tabs.
	/// </summary>
	private void CancelDestruction() { pendingDestruction = null; destruction.Hide(); columns.Show(); tabs.Show(); }

	private void AskDestroy(EquipmentInstance item)
	{
		RememberBrowse();
		// The instance id, not the item id, is stored; the confirm handler later matches it
		// against stack definition ids before discarding.
		pendingDestruction = item.InstanceId;
		destructionText.Text = $"Destroy {item.Definition.Name} [{item.InstanceId}] permanently?\nThis broken weapon will be removed, freeing {item.Definition.WeightGrams} g. It cannot be recovered.";
		columns.Hide(); tabs.Hide(); destruction.Show(); destruction.GetNode<Button>("ConfirmDestroy").GrabFocus();
	}

	/// <summary>Bookmark the current resting control before a deliberate rebuild.</summary>
	private void RememberBrowse()
	{
		// Focus is only read from the carried column; when focus is elsewhere (tabs, ground
		// column, or nothing), the previous bookmark's control name is kept and only the scroll is
		// updated.
		if (rebuilding) return;
		var focus = GetViewport().GuiGetFocusOwner();
		var name = focus is not null && carried.IsAncestorOf(focus) ? focus.Name.ToString()
			: browsing.Bookmark.Focus;
		browsing.Remember(name, CarriedScroll.ScrollVertical);
	}

	/// <summary>Switch section while keeping focus in the newly generated content.</summary>
	public void SelectSection(InventorySection section)
	{
		// Switching sections is ignored while either confirmation pane is open.
		if (useToken != 0 || pendingDestruction is not null) return;
		// The click sound plays only on a real change, not when the tab bar re-reports the current
		// section.
		if (browsing.Section != section) GameAudio.Instance?.PlayEffect("click");
		RememberBrowse();
		browsing.Select(section);
		// The bookmark was already taken before Select, so Refresh is told not to take another.
		Refresh(remember: false);
		// CurrentTab is assigned only when it differs, so a change that came from the tab bar
		// itself is not pushed back into it.
		if (tabs.CurrentTab != (int)section) tabs.CurrentTab = (int)section;
	}

	public override void _Input(InputEvent @event)
	{
		// Section navigation: bracket keys or Ctrl+Tab (Shift reverses).
		if (IsOpen && @event is InputEventKey key && key.Pressed && !(GetViewport().GuiGetFocusOwner() is LineEdit))
		{
			if (key.Keycode is Key.Bracketleft or Key.Bracketright
				|| (key.Keycode == Key.Tab && key.CtrlPressed))
			{
				var direction = key.Keycode == Key.Bracketleft || key.ShiftPressed ? -1 : 1;
				// Wraps across seven sections; adding 7 keeps the value non-negative before the
				// modulo. Example: section 0 going back gives (0 − 1 + 7) % 7 = 6.
				SelectSection((InventorySection)(((int)browsing.Section + direction + 7) % 7));
				GetViewport().SetInputAsHandled();
				return;
			}
			// Movement and action keys are swallowed while the inventory is open.
			if (key.Keycode is Key.Space or Key.A or Key.D or Key.E or Key.Q or Key.S or Key.W)
			{ GetViewport().SetInputAsHandled(); return; }
		}
		// Escape backs out one layer at a time: pending use, then pending destruction, then the
		// panel itself. Echo repeats are ignored so holding the key does not close everything at
		// once.
		if (IsOpen && @event is InputEventKey escape && escape.Pressed && !escape.Echo
			&& escape.Keycode == Key.Escape)
		{ if (useToken != 0) CancelUse(); else if (pendingDestruction is not null) CancelDestruction(); else Close(); GetViewport().SetInputAsHandled(); }
	}

	public void Refresh(bool remember = true)
	{
		if (remember) RememberBrowse();
		rebuilding = true;
		var player = encounter.Player;
		var inventory = player.Inventory;
		var effective = player.EffectiveAttributes;
		var baseAttributes = player.Attributes;
		// The legacy prefix appears only when an adventurer exists without a character id.
		playerStats.Text = (player.Adventurer is not null && player.CharacterId is null ? "Legacy identity: unknown · no automatic scroll grant\n" : "")
			+ $"Character Lv {player.CharacterLevel}    XP {player.Experience} / {player.NextLevelExperience}    HP {player.CurrentHitpoints} / {player.MaximumHitpoints}    MP {player.CurrentMagicPoints}/{player.MaximumMagicPoints}\n"
			+ $"Natural MP: {player.MagicMovementSteps}/{player.StepsPerMagicPoint} steps · Effective/base STR {effective.Strength}/{baseAttributes.Strength} · WIS {effective.Wisdom}/{baseAttributes.Wisdom} · MAG {effective.Magica}/{baseAttributes.Magica} · LCK {effective.Luck}/{baseAttributes.Luck} · AGI {effective.Agility}/{baseAttributes.Agility} · VIT {effective.Vitality}/{baseAttributes.Vitality}";
		coins.Text = string.Join("     ", Enum.GetValues<Denomination>().Select(d =>
			$"{d}: {inventory.CoinQuantity(d):N0}"));
		totals.Text = $"Carried weight: {inventory.WeightGrams:N0} / {player.CarryingCapacityGrams:N0} g     ·     Coins: {inventory.CoinValueLead:N0} lead\n"
			+ (player.IsOverencumbered ? $"OVERWEIGHT by {inventory.WeightGrams - player.CarryingCapacityGrams:N0} g — discard excess weight to walk.\n" : "")
			+ $"Total value (including equipment): {inventory.TotalValueLead:N0} lead-equivalent";
		totals.AddThemeColorOverride("font_color", player.IsOverencumbered ? new Color(1, .48f, .35f) : new Color(.82f, .87f, .89f));
		// Both columns are emptied before rebuilding; Clear detaches children at once, so the new
		// rows are never mixed with the old ones.
		Clear(carried); Clear(ground);
		// Conditions are kept outside inventory sections. Always make that clear.
		carried.AddChild(Text("Conditions · " + player.AfflictionSummary));
		// Ring slots are shown on Rings.
		if (browsing.Section == InventorySection.Rings) AddRingSlots();
		var pos = player.State.Position;
		bool written = false;
		var filtered = InventoryCategories.Filter(inventory.Stacks, browsing.Section);
		if (filtered.Count == 0) carried.AddChild(Text("No items in this category yet."));
		// OrderBy is stable, so equipment comes first while each group keeps the inventory's own
		// order.
		foreach (var stack in filtered.OrderBy(s =>
			s.Definition.Category == ItemCategory.Equipment ? 0 : 1))
		{
			// written marks that the equipment-slot summary has been placed at the boundary
			// between equipment and other stacks. If no non-equipment stack follows, the summary
			// is added after the loop instead.
			if (!written && stack.Definition.Category != ItemCategory.Equipment)
			{
				// Primary/backup/body actions belong beside weapons and armour; nothing is
				// injected into an unrelated consumables/miscellaneous/food section.
				if (player.EquipmentEnabled && browsing.Section is InventorySection.Weapons
					or InventorySection.Armor) AddEquipmentSlots();
				written = true;
			}
			var label = Text(Describe(stack)
				+ (stack.Equipment is null ? "" : " · " + (player.RingSlots.Contains(stack.Definition.Id) ? $"RING SLOT {player.RingSlots.ToList().IndexOf(stack.Definition.Id) + 1}" :
					player.Equipment.PrimaryId == stack.Definition.Id ? "PRIMARY" :
					player.Equipment.BackupId == stack.Definition.Id ? "BACKUP" :
					player.Equipment.BodyId == stack.Definition.Id ? "WORN" : "CARRIED")));
			carried.AddChild(label);
			if (stack.Equipment is { } equippable)
			{
				var equipActions = new HBoxContainer();
				if (equippable.Definition.Kind == EquipmentKind.Weapon)
				{ EquipmentButton(equipActions, "Equip_" + equippable.InstanceId, "Equip primary",
					() => encounter.Equip(equippable.InstanceId, EquipmentSlot.Primary), equippable.IsBroken);
					EquipmentButton(equipActions, "Backup_" + equippable.InstanceId, "Assign backup",
					() => encounter.Equip(equippable.InstanceId, EquipmentSlot.Backup), equippable.IsBroken); }
				else if (equippable.Definition.Kind == EquipmentKind.Ring)
				{
					var choice = new OptionButton { Name = "RingSlot_" + equippable.InstanceId };
					// Ten slots are listed; the selected option index is passed straight to
					// EquipRing as the slot index.
					for (int slot = 0; slot < 10; slot++) choice.AddItem($"Slot {slot + 1}" + (player.RingSlots[slot] is null ? " (empty)" : " (replace)"));
					// Preselect the first empty slot, or slot 1 when all are occupied.
					choice.Select(Math.Max(0, player.RingSlots.ToList().FindIndex(id => id is null)));
					equipActions.AddChild(choice);
					EquipmentButton(equipActions, "EquipRing_" + equippable.InstanceId, "Equip ring",
						() => player.EquipRing(equippable.InstanceId, choice.Selected),
						player.RingSlots.Contains(equippable.InstanceId));
				}
				else EquipmentButton(equipActions, "Equip_" + equippable.InstanceId, "Equip armor",
					() => encounter.Equip(equippable.InstanceId, EquipmentSlot.Body));
				carried.AddChild(equipActions);
				var equipmentActions = new HBoxContainer();
				// Broken weapons can only be destroyed, after confirmation.
				if (equippable.IsBroken && equippable.Definition.Kind == EquipmentKind.Weapon)
				{ var destroy = MenuUi.Button("DestroyEquipment_" + equippable.InstanceId, "Destroy");
					destroy.FocusMode = Control.FocusModeEnum.All;
					destroy.Pressed += () => AskDestroy(equippable); equipmentActions.AddChild(destroy); }
				else EquipmentButton(equipmentActions, "DiscardEquipment_" + equippable.InstanceId,
					"Discard equipment", () => encounter.DiscardLoot(equippable.InstanceId, 1).Collected == 1);
				carried.AddChild(equipmentActions);
				carried.AddChild(new HSeparator());
			}
			else
			{
				var stackActions = new HBoxContainer();
				if (stack.Definition.Category == ItemCategory.TrialPotion)
				{
					carried.AddChild(Text("Legacy trial keepsake · retained safely; no longer usable."));
					carried.AddChild(new HSeparator());
					// Trial potions get a note and a separator but no buttons; continue skips the
					// shared action rows below.
					continue;
				}
				// Only stacks listed in ConsumableCatalog get a Use or Read button; the label
				// names book, potion or scroll.
				if (ConsumableCatalog.Definitions.TryGetValue(stack.Definition.Id, out var usable))
				{
					carried.AddChild(Text((usable.Effect == ConsumableEffect.KnownSpell
						? "REUSABLE BOOK · " + (player.KnownSpells.Contains(usable.SpellId)
							? "Already known" : "Not yet learned") : SurvivalSupplies.IsPotion(usable) ? "POTION · Single use on success"
						: "CONSUMABLE SCROLL · Single use on success") + "\n" + usable.Description));
					var use = MenuUi.Button("Use_" + stack.Definition.Id, usable.Effect == ConsumableEffect.KnownSpell ? "Read…" : "Use…");
					use.FocusMode = Control.FocusModeEnum.All;
					use.Pressed += () => AskUse(stack.Definition.Id);
					stackActions.AddChild(use);
				}
				var one = MenuUi.Button("DiscardOne_" + stack.Definition.Id, "Discard 1");
				one.FocusMode = Control.FocusModeEnum.All;
				one.Pressed += () => Discard(stack.Definition.Id, BigInteger.One);
				var all = MenuUi.Button("DiscardAll_" + stack.Definition.Id, "Discard all");
				all.FocusMode = Control.FocusModeEnum.All;
				// The quantity is captured when the row is built; each discard triggers a rebuild,
				// so the captured value matches the stack shown.
				all.Pressed += () => Discard(stack.Definition.Id, stack.Quantity);
				stackActions.AddChild(one);
				stackActions.AddChild(all);
				carried.AddChild(stackActions);
				if (stack.Definition.Category == ItemCategory.Currency)
				{
					var amountRow = new HBoxContainer();
					var quantity = new LineEdit
					{
						Name = "DiscardQuantity_" + stack.Definition.Id,
						PlaceholderText = "Coin quantity",
						SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
					};
					var discard = MenuUi.Button("DiscardAmount_" + stack.Definition.Id, "Discard quantity");
					discard.FocusMode = Control.FocusModeEnum.All;
					discard.Pressed += () =>
					{
						// NumberStyles.None accepts digits only, so input such as "-5", " 12" or
						// "1,000" fails to parse and the hint is shown instead.
						if (BigInteger.TryParse(quantity.Text, NumberStyles.None,
							CultureInfo.InvariantCulture, out var requested))
							Discard(stack.Definition.Id, requested);
						else message.Text = "Enter a whole, positive coin quantity (digits only).";
					};
					amountRow.AddChild(quantity);
					amountRow.AddChild(discard);
					carried.AddChild(amountRow);
				}
				carried.AddChild(new HSeparator());
			}
		}
		if (!written && player.EquipmentEnabled && browsing.Section is InventorySection.Weapons or InventorySection.Armor) AddEquipmentSlots();

		var visibleLoot = encounter.LootAtPlayer;
		ground.AddChild(Text($"Grid {pos.X}, {pos.Y}  ·  Dungeon Level {encounter.Floor}"));
		// A null drop and an empty drop get different messages.
		if (visibleLoot is null || visibleLoot.IsEmpty)
			ground.AddChild(Text(visibleLoot is null ? "No loot on this square."
				: "This drop is empty or has already been collected."));
		else foreach (var stack in visibleLoot.Stacks)
		{
			var row = new VBoxContainer();
			row.AddChild(Text(Describe(stack)));
			if (stack.Equipment?.IsBroken == true && stack.Equipment.Definition?.Kind == EquipmentKind.Weapon)
				row.AddChild(Text("Legacy broken item: automatic pickup skips it. Collect explicitly only if you want to sell or destroy it."));
			var actions = new HBoxContainer();
			var one = MenuUi.Button("TakeOne_" + stack.Definition.Id, "Collect 1");
			one.FocusMode = Control.FocusModeEnum.All;
			one.Pressed += () => Collect(stack.Definition.Id, BigInteger.One);
			actions.AddChild(one);
			// The bulk button appears only for currency or when automatic loot is on. It requests
			// the full stack and leaves it to the encounter how much is actually taken.
			if (stack.Definition.Category == ItemCategory.Currency || encounter.AutomaticLoot)
			{
				var fit = MenuUi.Button("TakeFit_" + stack.Definition.Id, encounter.AutomaticLoot ? "Collect all" : "Collect what fits");
				fit.FocusMode = Control.FocusModeEnum.All;
				fit.Pressed += () => Collect(stack.Definition.Id, stack.Quantity);
				actions.AddChild(fit);
			}
			row.AddChild(actions);
			ground.AddChild(row); ground.AddChild(new HSeparator());
		}
		// The bookmark is read after the rebuild, and the version is bumped so only this call's
		// RestoreBrowse is allowed to apply it.
		var memory = browsing.Bookmark;
		refreshVersion++;
		RestoreBrowse(memory, refreshVersion);
	}

	/// <summary>
	/// Runs as fire-and-forget. Each await is followed by a validity, tree and version check, so a
	/// freed panel or a newer Refresh makes it return without touching focus.
	/// </summary>
	private async void RestoreBrowse((string? Control, int Scroll) bookmark, int version)
	{
		// Wait two frames so the freed children are gone before focus and scroll are restored.
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
		var tree = GetTree();
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || version != refreshVersion) return;
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || version != refreshVersion) return;
		// Controls are named after item ids, so the rebuilt control with the same name is found
		// again and focused only if it is visible, focusable and not a disabled button.
		if (IsOpen && bookmark.Control is { } wanted
			&& carried.FindChild(wanted, true, false) is Control replacement
			&& replacement.Visible && replacement.FocusMode != Control.FocusModeEnum.None
			&& replacement is not BaseButton { Disabled: true }) replacement.GrabFocus();
		// Scroll is restored whether or not focus was, and rebuilding is released so later
		// bookmarks are recorded again.
		CarriedScroll.ScrollVertical = bookmark.Scroll;
		rebuilding = false;
	}

	private void AddRingSlots()
	{
		var p = encounter.Player;
		carried.AddChild(Text($"Rings · {p.EquippedRingCount}/10 equipped · regeneration +{p.RingRegeneration} HP per 10 moves (nonstacking) · defense +{p.RingDefense}"));
		carried.AddChild(Text($"Effective Strength {p.EffectiveAttributes.Strength} · Capacity {p.CarryingCapacityGrams:N0} g\nNet modifiers: STR +{p.EffectiveAttributes.Strength - p.Attributes.Strength} · WIS +{p.EffectiveAttributes.Wisdom - p.Attributes.Wisdom} · MAG +{p.EffectiveAttributes.Magica - p.Attributes.Magica}"));
		for (int i = 0; i < 10; i++)
		{
			// slot is a per-iteration copy so each Unequip button closure removes its own ring.
			int slot = i; var id = p.RingSlots[i];
			var loot = p.Inventory.Stacks.FirstOrDefault(s => s.Definition.Id == id);
			var row = new HBoxContainer();
			var label = Text($"{i + 1}. {loot?.Equipment?.Definition.Name ?? "Empty"}");
			label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; label.SizeFlagsStretchRatio = 3;
			row.AddChild(label);
			if (id is not null) EquipmentButton(row, $"RemoveRing_{i}", "Unequip", () => p.UnequipRing(slot));
			carried.AddChild(row);
			// Each filled slot gets its description from RingCatalog, looked up by the ring's
			// definition id.
			if (loot?.Equipment is { } e) carried.AddChild(Text(RingCatalog.Definitions[e.Definition.Id].Description));
		}
		carried.AddChild(new HSeparator());
	}

	private void Collect(string id, BigInteger amount)
	{
		// The ground stack is captured before collecting because collection may remove it. The
		// reward event then reports a copy with the amount actually taken, e.g. 30 when 50 were
		// requested but only 30 fit.
		var worn = encounter.LootAtPlayer?.Stacks.FirstOrDefault(s => s.Definition.Id == id);
		var result = encounter.CollectLoot(id, amount);
		message.Text = result.Message; Refresh(); ContentsChanged?.Invoke();
		if (result.Collected > 0 && worn is not null) RewardsCollected?.Invoke(new[] { worn with { Quantity = result.Collected } });
	}
	private void Discard(string id, BigInteger amount)
	{ message.Text = encounter.DiscardLoot(id, amount).Message; Refresh(); ContentsChanged?.Invoke(); }

	private void AddEquipmentSlots()
	{
		// The unequip actions always report success; Switch is disabled when no backup weapon is
		// assigned.
		var e = encounter.Player.Equipment;
		carried.AddChild(Text($"Primary: {e.Primary?.Definition.Name ?? "Fists"}\nBackup: {e.Backup?.Definition.Name ?? "None"}\nBody: {e.Body?.Definition.Name ?? "None"}"));
		var weaponRow = new HBoxContainer();
		EquipmentButton(weaponRow, "UnequipPrimary", "Use fists", () => { encounter.Unequip(EquipmentSlot.Primary); return true; });
		EquipmentButton(weaponRow, "SwitchWeapon", "Switch · Q", encounter.SwitchWeapon, e.Backup is null);
		carried.AddChild(weaponRow);
		var bodyRow = new HBoxContainer();
		EquipmentButton(bodyRow, "UnequipBackup", "Remove backup", () => { encounter.Unequip(EquipmentSlot.Backup); return true; });
		EquipmentButton(bodyRow, "UnequipBody", "Remove armor", () => { encounter.Unequip(EquipmentSlot.Body); return true; });
		carried.AddChild(bodyRow);
		carried.AddChild(new HSeparator());
	}

	/// <summary>
	/// The operation's result picks the sound and the message; the panel is rebuilt and
	/// ContentsChanged raised after every press, whether it succeeded or not.
	/// </summary>
	private void EquipmentButton(HBoxContainer row, string name, string caption, Func<bool> operation, bool disabled = false)
	{
		var button = MenuUi.Button(name, caption);
		button.AddThemeFontSizeOverride("font_size", 16);
		button.FocusMode = Control.FocusModeEnum.All; button.Disabled = disabled;
		button.Pressed += () =>
		{
			bool changed = operation();
			GameAudio.Instance?.PlayEffect(changed ? "equip" : "error");
			message.Text = changed ? "Equipment updated. Discarded equipment stays here until re-entry or explicit collection."
				: "Cannot assign that item: choose a carried, usable item in a compatible slot. Primary and backup must differ.";
			Refresh(); ContentsChanged?.Invoke();
		};
		row.AddChild(button);
	}

	/// <summary>
	/// Equipment uses its own description; other stacks show quantity, per-unit weight and value,
	/// and rarity.
	/// </summary>
	private static string Describe(LootStack stack) => stack.Equipment?.Description ??
		$"{stack.Quantity:N0} × {stack.Definition.Name}\n{stack.Definition.UnitWeightGrams:N0} g each · {stack.Definition.UnitValueLead:N0} lead each · {stack.Definition.Rarity}";
	private static Label Text(string text) { var label = MenuUi.Text(text, 16); label.AutowrapMode = TextServer.AutowrapMode.WordSmart; return label; }
	/// <summary>
	/// Builds a headed column whose content box sits in a vertical-only ScrollContainer;
	/// FollowFocus keeps the focused control scrolled into view. Returns the content box, not the
	/// column.
	/// </summary>
	private static VBoxContainer Column(HBoxContainer parent, string heading)
	{
		var box = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		parent.AddChild(box); box.AddChild(MenuUi.Text(heading, 20, true));
		var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
			FollowFocus = true };
		box.AddChild(scroll);
		var content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		content.AddThemeConstantOverride("separation", 12); scroll.AddChild(content);
		return content;
	}
	private static void Clear(Node parent)
	{
		// Children are removed at once so the column is empty immediately, but QueueFree frees
		// them later, which is why RestoreBrowse waits before restoring focus.
		foreach (var child in parent.GetChildren()) { parent.RemoveChild(child); child.QueueFree(); }
	}
}
