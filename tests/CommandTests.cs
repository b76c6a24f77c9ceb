/*
 * Tests the world owner's checks on commands and the message the sender sees for each refusal.
 * Refusal sends a bridge command and asserts that the saved config, name, access and target are
 * all unchanged, then returns the last HUD message. Hand-built packets show the wire layout of
 * button link commands and of the envelope that MotionAuthority reads. The last test checks
 * ward-based access both locally and on the owner's side.
 */
using System;
using DynamicMotionShared;
using StandIn;
using UnityEngine;
using Xunit;

namespace DynamicBridges.Tests;

// The world owner's checks on bridge and button commands, and the refusals the sender sees.
public class CommandTests : BridgeWorld
{
    private readonly BridgeFrame bridge;

    public CommandTests() => bridge = PlaceFrame(Site);

    private ZDO Saved => bridge.GetComponent<ZNetView>().GetZDO();

    private string Refusal(string command, Action<ZPackage> write = null)
    {
        // The four saved fields are joined into one string, so a change to any of them makes the
        // comparison after the command fail.
        string before = Saved.GetString("dpb_cfg") + Saved.GetString("dpb_name") + Saved.GetInt("dpb_access") + Saved.GetFloat("dpb_target");
        // Clearing the HUD first makes LastMessage null when no message comes back, instead of an
        // earlier message.
        MessageHud.instance.Shown.Clear();
        Command(bridge, command, write);
        Assert.Equal(before, Saved.GetString("dpb_cfg") + Saved.GetString("dpb_name") + Saved.GetInt("dpb_access") + Saved.GetFloat("dpb_target"));
        return LastMessage;
    }

    private void SendConfig(string expected, BridgeConfig next, string refusal)
    {
        string text = next.Serialize();
        Assert.Equal(refusal, Refusal("config", p => { p.Write(expected); p.Write(text); }));
    }

    [Fact]
    public void BridgeCommandsThatDoNotHoldAreRefusedWithTheirReason()
    {
        string current = bridge.Config.Serialize();
        BridgeConfig longer = bridge.Config;
        longer.Length = 60f;
        // A wrong expected config is refused as stale before the length limit is looked at. With
        // the right one, the same 60 m request is refused for the limit.
        SendConfig("stale", longer.Clamped(true), "The bridge's settings changed. Reopen this page before editing.");
        SendConfig(current, longer.Clamped(true), "That change goes past the server's bridge limits.");
        Assert.Equal("Build at least one piece on the blueprint before finishing.", Refusal("build", p => p.Write(false)));
        // The offset command carries a vector and then a float. An offset of 9 m along x is past
        // the 8 m allowed each way.
        Assert.Equal("The anchor moves at most 8 m each way.", Refusal("offset", p => { p.Write(new Vector3(9f, 0f, 0f)); p.Write(0f); }));
        // 33 characters is one past the 32 allowed.
        Assert.Equal("Bridge names are up to 32 characters.", Refusal("name", p => p.Write(new string('x', 33))));

        // After opening and 5 s of travel, the bridge is open and out of build mode, so type
        // changes and open angle changes are each refused with their own reason.
        Command(bridge, "open");
        Run(5f);
        SendConfig(current, bridge.Config.WithType(BridgeType.VerticalLift), "Type, size and links change only in build mode while the bridge is closed.");
        BridgeConfig wider = bridge.Config;
        wider.OpenAngle = 45f;
        SendConfig(current, wider.Clamped(), "Close the bridge to change how far it opens.");

        // Creator 999 makes the player a non-builder, so changing access or the lock is refused.
        // The lock and dismantling flags are then written straight to the ZDO.
        Saved.Set(ZDOVars.s_creator, 999L);
        Assert.Equal("Only the bridge's builder can change who uses it.", Refusal("access", p => p.Write(2)));
        Assert.Equal("Only the bridge's builder can lock it.", Refusal("lock", p => p.Write(true)));
        Saved.Set("dpb_locked", true);
        Assert.Equal("This bridge is locked by its builder.", Refusal("measure"));
        Saved.Set("dpb_removing", true);
        // With both flags set, toggle reports the dismantling.
        Assert.Equal("This bridge is being dismantled.", Refusal("toggle"));
    }

    [Fact]
    public void ButtonLinksAreCheckedAgainstTheSavedWorld()
    {
        // The far frame stands 80 m away along z, and the new button still links to the near
        // bridge.
        BridgeFrame far = PlaceFrame(new Vector3(0f, 0f, 80f));
        BridgeButton button = Host.Place("DB_BridgeButton", new Vector3(3f, 0f, 1f), Quaternion.identity).GetComponent<BridgeButton>();
        Host.Step();
        Assert.Equal(bridge.Key, button.BridgeKey);

        // A link packet holds "link", the sender's id, the key the sender believes the button
        // holds, and the key to link to. "an older key" does not match, so it is refused.
        ZPackage stale = new ZPackage();
        stale.Write("link");
        stale.Write(player.GetPlayerID());
        stale.Write("an older key");
        stale.Write(bridge.Key);
        MotionAuthority.Send(button.GetComponent<ZNetView>(), "DPB_ButtonCmd", stale);
        Assert.Equal("This button's link changed. Reopen its settings.", LastMessage);

        // Link refuses locally. The raw packet skips that check, is refused by the owner with its
        // own message, and leaves the link unchanged.
        Assert.Equal("That bridge is out of range.", button.Link(far));
        ZPackage outOfRange = new ZPackage();
        outOfRange.Write("link");
        outOfRange.Write(player.GetPlayerID());
        outOfRange.Write(bridge.Key);
        outOfRange.Write(far.Key);
        MotionAuthority.Send(button.GetComponent<ZNetView>(), "DPB_ButtonCmd", outOfRange);
        Assert.Equal("The button is outside this bridge's linking range.", LastMessage);
        Assert.Equal(bridge.Key, button.BridgeKey);

        // The button of a bridge that is gone can be linked again.
        Host.Remove(bridge.gameObject);
        Host.Step();
        BridgeFrame next = PlaceFrame(Site + new Vector3(0f, 0f, 10f));
        // Link reports the request at once, and the new key is saved after the next step.
        Assert.StartsWith("Link requested", button.Link(next));
        Host.Step();
        Assert.Equal(next.Key, button.BridgeKey);
    }

    [Fact]
    public void OnlyTheServerOpensEnvelopesAndNoFieldMayBeLeftOver()
    {
        // An envelope is the command, the sender's id and a nested body package. SetPos(0) rewinds
        // it so Read starts at the command.
        ZPackage envelope = new ZPackage();
        envelope.Write("toggle");
        envelope.Write(player.GetPlayerID());
        envelope.Write(new ZPackage());
        envelope.SetPos(0);
        // Read refuses the envelope for any id other than ServerId, and for ServerId it yields the
        // command and the sender.
        Assert.False(MotionAuthority.Read(MotionAuthority.ServerId + 1, envelope, out _, out _, out _));
        Assert.True(MotionAuthority.Read(MotionAuthority.ServerId, envelope, out string command, out long sender, out _));
        Assert.Equal(("toggle", player.GetPlayerID()), (command, sender));

        ZPackage body = new ZPackage();
        body.Write("extra");
        body.SetPos(0);
        // The body still holds an unread string, so stamping is refused. Once that string has been
        // read, stamping succeeds and appends a bool that reads back as true.
        Assert.False(MotionAuthority.StampButtonRecovery(body, true, false));
        body.ReadString();
        Assert.True(MotionAuthority.StampButtonRecovery(body, true, false));
        body.SetPos(0);
        body.ReadString();
        Assert.True(body.ReadBool());
    }

    [Fact]
    public void WardAccessLetsOnlyPlayersPermittedOnTheWardOperateIt()
    {
        // The ward stands 4 m from the bridge and belongs to someone else. Access 1 on the bridge
        // then ties use to that ward.
        PrivateArea ward = Host.Place("guard_stone", new Vector3(4f, 0f, 0f), Quaternion.identity).GetComponent<PrivateArea>();
        ward.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 999L);
        Saved.Set(ZDOVars.s_creator, 999L);
        Saved.Set("dpb_access", 1);
        Assert.False(bridge.LocalCanOperate(out string reason));
        Assert.Equal("You need access to a ward covering this bridge to use it.", reason);
        Assert.Equal(reason, Refusal("open"));

        // Adding the player to the ward's permitted list is enough for both the local check and
        // the owner.
        ward.m_permitted.Add(player.GetPlayerID());
        Assert.True(bridge.LocalCanOperate(out _));
        Command(bridge, "open");
        Assert.Equal(1f, bridge.Target);
    }
}
