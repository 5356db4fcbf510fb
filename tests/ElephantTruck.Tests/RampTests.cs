/*
 * Tests the ramp controller of a fitted truck. The cases are a press on an aimed panel, the lobby
 * lock, refusals for reach and blocked sight, and the networked path in which a client's request
 * event is checked by the master and published as a room property. The tests also reject malformed
 * events and badly shaped room state, and check the eased motion curve. The network is driven by
 * setting PhotonNetwork fields and delivering events by hand, switching the local actor between
 * master and client.
 */
using System.Linq;
using EvdaVan;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace ElephantTruck.Tests;

public class RampTests : Harness
{
    /// <summary>
    /// The event code and protocol string that a well-formed request carries.
    /// MasterIgnoresMalformedRequests changes each in turn.
    /// </summary>
    const byte RequestEvent = 169;
    const string Protocol = "cyroria.elephanttruck.ramp.v2";

    /// <summary>
    /// Plays 3.2 seconds after fitting so that the first opening is over. MotionEasesInAndOut shows
    /// it ends after 150 steps of 0.02 s, which is 3 seconds.
    /// </summary>
    ElephantRampController OpenedRamp(string context = "level", int localActor = 1)
    {
        ElephantRampController ramp = Fitted(context, localActor).Ramp;
        Host.Play(3.2f);
        return ramp;
    }

    /// <summary>
    /// Emission colour of the named renderer under the first panel; black means that LED is off.
    /// </summary>
    static Color Lens(ElephantRampController ramp, string name) =>
        ramp.Panels[0].GetComponentsInChildren<Renderer>().First(r => r.name == name).sharedMaterial.GetColor("_EmissionColor");

    /// <summary>
    /// ViewID of the truck's PhotonView. Requests carry it, and the room-state key ends with it.
    /// </summary>
    static int ViewId(ElephantRampController ramp) => ramp.GetComponentInParent<ElephantTruckInstance>().GetComponentInChildren<PhotonView>().ViewID;

    [Fact]
    public void PressingTheAimedPanelClosesTheRampOverThreeSeconds()
    {
        ElephantRampController ramp = OpenedRamp();
        StandInScene.FacePanel(ramp.PanelColliders[0], ramp.Panels[0]);
        Host.Step(0.02f);
        Assert.Equal("PRESS BUTTON: CLOSE RAMP", ItemInfoUI.instance.shownText);
        Assert.NotEqual(Color.black, Lens(ramp, "Open LED"));
        SemiFunc.KeysDown.Add(InputKey.Interact);
        Host.Step(0.02f);
        SemiFunc.KeysDown.Clear();
        // While the ramp moves, both LEDs are black.
        Assert.True(ramp.IsMoving);
        Assert.Equal(Color.black, Lens(ramp, "Open LED"));
        Assert.Equal(Color.black, Lens(ramp, "Closed LED"));
        // Closing takes three seconds: it is near half open at 1.5 s and shut once 3.1 s have
        // passed.
        Host.Play(1.5f);
        Assert.InRange(ramp.OpenFraction, 0.4f, 0.6f);
        Host.Play(1.6f);
        Assert.Equal(0f, ramp.OpenFraction);
        Assert.False(ramp.IsMoving);
        Assert.Equal(new Color(3.5f, 0.032f, 0.009f), Lens(ramp, "Closed LED"));
        Assert.Equal("PRESS BUTTON: OPEN RAMP", ItemInfoUI.instance.shownText);
    }

    [Fact]
    public void LobbyRampIsLockedWhileDriving()
    {
        ElephantRampController ramp = OpenedRamp("lobby");
        Assert.False(ramp.CanOperate);
        Press(ramp);
        Assert.Equal("RAMP LOCKED WHILE DRIVING", ItemInfoUI.instance.shownText);
        Assert.False(ramp.IsMoving);
        Assert.Equal(0f, ramp.OpenFraction);
    }

    [Fact]
    public void ClientPressIsCheckedAndPublishedByTheMasterAndFollowedByTheClient()
    {
        // As actor 2 the press only sends a request, so the ramp stays still until the test
        // becomes master actor 1 and delivers that request.
        PhotonNetwork.JoinLocalRoom(2, false);
        ElephantRampController ramp = OpenedRamp(localActor: 2);
        Press(ramp);
        Assert.False(ramp.IsMoving);

        PhotonNetwork.IsMasterClient = true;
        PhotonNetwork.LocalActorNumber = 1;
        // The master starts the motion and stores a single room property whose first two entries
        // are 0 and 1.
        Assert.Equal(1, PhotonNetwork.DeliverEvents());
        Assert.True(ramp.IsMoving);
        object[] state = (object[])PhotonNetwork.CurrentRoom.CustomProperties.Values.Single();
        Assert.Equal(new object[] { 0f, 1f }, state.Take(2));

        PhotonNetwork.IsMasterClient = false;
        PhotonNetwork.LocalActorNumber = 2;
        // Back as client actor 2, the ramp follows the stored state and is open after 3.1 seconds.
        Host.Play(3.1f);
        Assert.True(ramp.IsOpen);
    }

    [Fact]
    public void PanelOutOfReachOrBlockedIsRefused()
    {
        ElephantRampController ramp = OpenedRamp();
        StandInScene.FacePanel(ramp.PanelColliders[0], ramp.Panels[0]);
        Transform eye = PlayerAvatar.instance.localCamera.transform;
        // Stepping the player three units back along the view puts the panel out of reach.
        PlayerAvatar.instance.transform.position -= eye.forward * 3f;
        Assert.False(ramp.TryUsePanel(0));

        StandInScene.FacePanel(ramp.PanelColliders[0], ramp.Panels[0]);
        // A thin cube half a unit in front of the eye, turned with it, blocks the sight ray to the
        // panel.
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.transform.position = eye.position + eye.forward * 0.5f;
        wall.transform.localScale = new Vector3(1f, 1f, 0.05f);
        wall.transform.rotation = eye.rotation;
        Physics.SyncTransforms();
        Assert.False(ramp.TryUsePanel(0));
        Assert.False(ramp.IsMoving);

        Object.Destroy(wall);
        // With the wall gone the press succeeds, and a second press straight after it is refused.
        Assert.True(ramp.TryUsePanel(0));
        Assert.False(ramp.TryUsePanel(0));
    }

    /// <summary>
    /// Each row breaks one part of a request: the event code, the protocol, the ViewID (one past
    /// the truck's), or the panel index, with 2 or -1.
    /// </summary>
    [Theory]
    [InlineData(168, Protocol, true, 0)]
    [InlineData(RequestEvent, "other.protocol", true, 0)]
    [InlineData(RequestEvent, Protocol, false, 0)]
    [InlineData(RequestEvent, Protocol, true, 2)]
    [InlineData(RequestEvent, Protocol, true, -1)]
    public void MasterIgnoresMalformedRequests(byte code, string protocol, bool ownView, int index)
    {
        PhotonNetwork.JoinLocalRoom(1, true);
        ElephantRampController ramp = OpenedRamp();
        StandInScene.FacePanel(ramp.PanelColliders[0], ramp.Panels[0]);
        int view = ownView ? ViewId(ramp) : ViewId(ramp) + 1;
        ramp.OnEvent(new EventData { Code = code, Sender = 1, CustomData = new object[] { protocol, view, index } });
        Assert.False(ramp.IsMoving);
        // A well-formed request afterwards still starts the ramp, which shows the earlier requests
        // were ignored rather than the ramp being stuck.
        ramp.OnEvent(new EventData { Code = RequestEvent, Sender = 1, CustomData = new object[] { Protocol, ViewId(ramp), 0 } });
        Assert.True(ramp.IsMoving);
    }

    [Fact]
    public void RoomStateOfTheWrongShapeIsIgnored()
    {
        PhotonNetwork.JoinLocalRoom(2, false);
        ElephantRampController ramp = OpenedRamp(localActor: 2);
        // The room key is the protocol, the context and the ViewID joined by dots.
        string key = Protocol + ".level." + ViewId(ramp);
        // Doubles in place of floats, and an array of two entries, are both ignored for half a
        // second. Only three entries, two floats and the room time, start the motion within one
        // frame.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { key, new object[] { 0.0, 1.0, PhotonNetwork.Time } } });
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { key, new object[] { 0f, 1f } } });
        Host.Play(0.5f);
        Assert.False(ramp.IsMoving);
        Assert.Equal(0f, ramp.OpenFraction);
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { key, new object[] { 0f, 1f, PhotonNetwork.Time } } });
        Host.Step(0.02f);
        Assert.True(ramp.IsMoving);
    }

    [Fact]
    public void MotionEasesInAndOut()
    {
        ElephantRampController ramp = Fitted("level").Ramp;
        // Records 151 samples of the first opening, one before each 0.02 s step.
        var fractions = new float[151];
        for (int i = 0; i <= 150; i++) { fractions[i] = ramp.OpenFraction; Host.Step(0.02f); }
        // Sample 37, at 0.74 s, must be near 0.15, below the linear 0.247. Sample 75, at 1.5 s,
        // must be near half.
        Assert.InRange(fractions[37], 0.14f, 0.17f);
        Assert.InRange(fractions[75], 0.49f, 0.51f);
        Assert.True(fractions[1] - fractions[0] < fractions[76] - fractions[75]);
        Assert.Equal(1f, fractions[150]);
    }
}
