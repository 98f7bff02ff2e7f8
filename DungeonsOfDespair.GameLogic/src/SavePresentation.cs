/*
 * Builds the text shown before an occupied save slot is overwritten: Describe summarises one save,
 * Relationship compares character ids, and Overwrite combines both saves into a single
 * confirmation prompt.
 */
namespace DungeonsOfDespair.GameLogic;

public static class SavePresentation
{
    public static string Describe(SessionSave save)
    {
        // The maximum is computed here rather than read from the save: with Attributes[5]=3 and
        // Level 4, 15+6+3 gives 24. Attributes must hold at least six entries.
        int maximum=15+2*save.Player.Attributes[5]+save.Player.Level-1;
        return $"Character level {save.Player.Level} · Floor {save.CurrentFloor} · HP {save.Player.Hitpoints}/{maximum} · XP {save.Player.Experience}";
    }

    public static string Relationship(SessionSave current,SessionSave destination)
    {
        System.Guid? currentCharacter=current.Adventurer?.CharacterId;
        System.Guid? destinationCharacter=destination.Adventurer?.CharacterId;
        // If either save has no adventurer or no character id, the characters cannot be compared.
        if(!currentCharacter.HasValue||!destinationCharacter.HasValue)
            return "Character match cannot be verified for this older save";
        return currentCharacter.GetValueOrDefault()==destinationCharacter.GetValueOrDefault()
            ?"Same character":"Different character";
    }

    public static string Overwrite(int slot,SessionSave current,SessionSave destination)
        =>$"Overwrite occupied slot {slot}?\n{Relationship(current,destination)}\n"+
          $"CURRENT: {Describe(current)}\nSAVED: {Describe(destination)}\n"+
          $"Last saved {destination.SavedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz}.\n"+
          "The current save becomes the recovery backup. The previous backup is kept in the recovery archive.\n"+
          (current.AutosaveEnabled==false
              ?"Autosave stays Off. Use F5 to save manually."
              :$"When enabled, autosaves will use slot {slot}.");
}
