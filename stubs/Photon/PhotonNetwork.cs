// Stand-in for the game's Photon room network (PUN): the room members the plug-in calls.
using System.Collections.Generic;
using ExitGames.Client.Photon;

public enum EventCaching : byte { DoNotCache = 0 }

public enum ReceiverGroup : byte { Others = 0 }

public class RaiseEventOptions
{
    public EventCaching CachingOption;
    public ReceiverGroup Receivers;
    public int[] TargetActors;
}

public class PhotonPlayer
{
    internal PhotonPlayer(int id) { ID = id; }
    public int ID { get; }
    public bool IsInactive => false;
}

public static class PhotonNetwork
{
    public delegate void EventCallback(byte eventCode, object content, int senderId);
    public static event EventCallback OnEventCall;

    public static bool inRoom => PhotonRoom.InRoom;
    public static PhotonPlayer player => PhotonRoom.LocalPlayer;
    public static PhotonPlayer[] otherPlayers => PhotonRoom.OtherPlayers;

    // Content is the plug-in's byte[] packet; Others (default) reaches every other member, TargetActors just those actors.
    public static bool RaiseEvent(byte eventCode, object content, bool sendReliable, RaiseEventOptions options)
    {
        if (!PhotonRoom.InRoom) return false;
        var targets = new List<int>();
        if (options?.TargetActors != null) targets.AddRange(options.TargetActors);
        else foreach (var p in PhotonRoom.OtherPlayers) targets.Add(p.ID);
        return PhotonRoom.Send(eventCode, (byte[])content, targets);
    }

    internal static void Dispatch(byte eventCode, object content, int senderId) => OnEventCall?.Invoke(eventCode, content, senderId);
}
