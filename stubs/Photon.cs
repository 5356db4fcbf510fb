// Stand-in for Photon (PUN 2 and Realtime): an in-process room. The host joins it with an actor
// number and master flag, delivers the events queued for the master, and room properties reach
// every registered callback target at once.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Runs one shared room in-process: static PhotonNetwork fields say which client is local.
    /// Events raised for the master wait in a queue until DeliverEvents hands them to every OnEvent
    /// target. Property changes are stored and passed at once to each enabled callback behaviour.
    /// </summary>
    public class Hashtable : Dictionary<object, object> { }

    public sealed class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public enum ReceiverGroup { Others, All, MasterClient }
    public sealed class RaiseEventOptions { public ReceiverGroup Receivers; }
    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }

    public sealed class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool SetCustomProperties(Hashtable changed)
        {
            foreach (var pair in changed) CustomProperties[pair.Key] = pair.Value;
            foreach (var target in PhotonNetwork.targets.OfType<MonoBehaviourPunCallbacks>().ToArray()) target.OnRoomPropertiesUpdate(changed);
            return true;
        }
    }
}

namespace Photon.Pun
{
    using ExitGames.Client.Photon;
    using UnityEngine;

    public static class PhotonNetwork
    {
        internal static readonly List<object> targets = new List<object>();
        static readonly Queue<EventData> toMaster = new Queue<EventData>();
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient { get; set; }
        public static int LocalActorNumber { get; set; }
        public static Room CurrentRoom { get; private set; }
        /// <summary>One clock for every client of the in-process room.</summary>
        public static double Time => UnityEngine.Time.timeAsDouble;
        public static void JoinLocalRoom(int actorNumber, bool master) { CurrentRoom = CurrentRoom ?? new Room(); LocalActorNumber = actorNumber; IsMasterClient = master; }
        public static void LeaveRoom() { CurrentRoom = null; IsMasterClient = false; toMaster.Clear(); }
        public static void AddCallbackTarget(object target) { if (!targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => targets.Remove(target);
        public static bool RaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var data = new EventData { Code = code, CustomData = content, Sender = LocalActorNumber };
            // Events for Others or All are dropped here, unlike PUN, which sends them to those
            // clients.
            if (options.Receivers == ReceiverGroup.MasterClient) toMaster.Enqueue(data);
            return true;
        }
        /// <summary>Hands the queued events to the callback targets; the host calls it on the master's turn.</summary>
        public static int DeliverEvents()
        {
            int count = 0;
            while (toMaster.Count > 0)
            {
                var data = toMaster.Dequeue(); count++;
                foreach (var target in targets.OfType<IOnEventCallback>().ToArray()) target.OnEvent(data);
            }
            return count;
        }
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public int OwnerActorNr;
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
    }
}
