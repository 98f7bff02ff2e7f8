/*
 * Creates one shared licensing client, loads it, applies its verified license to the game, then
 * adds a node to the scene root that checks each minute whether a refresh is due. OperateAsync
 * lets only one client operation run at a time and reapplies the current license after each.
 */
using System;
using System.Threading.Tasks;
using Godot;
using GameLicense = DungeonsOfDespair.GameLogic.AdventureLicense;
using GameLicensing = DungeonsOfDespair.GameLogic.Licensing.AdventureActivationClient;

namespace DungeonsOfDespair
{
    public partial class AdventureLicensing : Godot.Node
    {
        public static GameLicensing Client { get; private set; }
        public static bool Busy { get; private set; }
        private double elapsed;

        public static async Task EnsureAsync(Godot.Node owner)
        {
            // Client is assigned before InitializeAsync is awaited, so a second call made during
            // initialization returns here early.
            if (Client != null) return;
            Client = GameLicensing.CreateProduction(ProjectSettings.GlobalizePath("user://licensing"));
            await Client.InitializeAsync();
            GameLicense.UseVerified(Client.Current);
            owner.GetTree().Root.CallDeferred(Godot.Node.MethodName.AddChild, new AdventureLicensing { Name = nameof(AdventureLicensing) });
        }

        public override void _Process(double delta)
        {
            elapsed += delta;
            if (elapsed < 60) return;
            elapsed = 0;
            // If another operation holds Busy, the refresh is skipped until the next 60-second
            // check.
            if (!Busy && Client.RefreshDue) OperateAsync(() => Client.RefreshAsync());
        }

        public static async Task<bool> OperateAsync(Func<Task<bool>> operation)
        {
            if (Busy) return false;
            Busy = true;
            try
            {
                bool result = await operation();
                GameLicense.UseVerified(Client.Current);
                return result;
            }
            finally { Busy = false; }
        }
    }
}
