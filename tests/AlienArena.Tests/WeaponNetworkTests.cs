using Networking;
using UnityEngine;
using Xunit;

/// <summary>Weapons between two processes: the other player's program joins this arena and makes what the weapons spawn.</summary>
public class WeaponNetworkTests
{
    [Fact]
    public void ShardsAndGrenadesAreMadeInTheOtherPlayersProgram()
    {
        using var arena = new WeaponArena(left: "WEAP_SNIPER", right: "WEAP_GRENADE");
        NetworkManager.Instance.StartServer(NetworkManager.DefaultPort);
        using (var other = new GameProcess())
        {
            other.Send("press LeftAlt+P", "type 0 127.0.0.1", "click Connect");
            Assert.True(other.WaitFor("status changed: Connected"), other.Output);
            WeaponArena.Arm(arena.Left, 1);
            WeaponArena.Arm(arena.Right, 1);
            WeaponArena.Target(new Vector3(-0.3f, 1.2f, 5));
            arena.Left.FireActiveWeapon();
            Assert.True(other.WaitFor("Shard Created"), other.Output);
            arena.Right.FireActiveWeapon();
            arena.Right.ReleaseFireActiveWeapon();
            Assert.True(other.WaitFor("Gravity Grenade Created"), other.Output);
        }
    }
}
