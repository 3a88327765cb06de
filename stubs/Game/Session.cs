// Stand-in for the game: the board session, clients and their modes, UI state and the small
// global flags the plug-in reads. The room roster comes from the room network stand-in.
using System;
using System.Collections.Generic;
using Bounce.Singletons;
using ExitGames.Client.Photon;
using UnityEngine;

namespace DataModel
{
    public sealed class Board
    {
        // Raised by every board edit that is sent to the other clients.
        public int SyncworthyGameEventsCounter;
    }

    public struct MeshRendererIndex
    {
        public MeshRendererIndex(int index) => AsInt = index;
        public int AsInt { get; }
    }

    public struct TsBatchInfo
    {
        public MeshRendererIndex MeshRendererIndex;
        public int InstanceCount;
    }
}

namespace TaleSpire.Ui
{
    public static class InputFieldManager
    {
        internal static bool Active;
        public static bool IsInputFieldActive() => Active;
    }
}

public enum ClientMode { Player, GM }

public readonly struct ClientGuid : IEquatable<ClientGuid>
{
    public ClientGuid(Guid value) => Value = value;
    public Guid Value { get; }
    public bool Equals(ClientGuid other) => Value == other.Value;
    public override bool Equals(object obj) => obj is ClientGuid other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    // A deterministic client id for a room actor.
    internal static ClientGuid ForActor(int actor) => new ClientGuid(new Guid(actor, 0x7a11, 0x4c1e, 0, 0, 0, 0, 0, 0, 0, 1));
}

// The game's maps hand values out through a ref parameter.
public sealed class RefDictionary<TKey, TValue>
{
    internal readonly Dictionary<TKey, TValue> Items = new Dictionary<TKey, TValue>();

    public bool TryGetValue(TKey key, ref TValue value)
    {
        if (!Items.TryGetValue(key, out var found)) return false;
        value = found;
        return true;
    }
}

public readonly struct BoardGuid
{
    public BoardGuid(Guid value) => Value = value;
    public Guid Value { get; }
}

public readonly struct BoardInfo
{
    public BoardInfo(Guid id) => Id = new BoardGuid(id);
    public BoardGuid Id { get; }
    public bool IsValid => Id.Value != Guid.Empty;
}

public sealed class BoardSessionManager : SingletonBehaviour<BoardSessionManager>
{
    public static bool InBoard { get; internal set; }
    public static bool HasBoardAndIsInNominalState { get; internal set; }
    public static BoardInfo CurrentBoardInfo { get; internal set; }
    public static BoardPresentation BoardPresentation { get; internal set; }
    public static DataModel.Board Board { get; internal set; }
    public static RefDictionary<int, ClientGuid> PhotonIdToClientGuid { get; } = new RefDictionary<int, ClientGuid>();
    public static RefDictionary<ClientGuid, ClientMode> ClientsModes { get; } = new RefDictionary<ClientGuid, ClientMode>();

    protected override void Awake()
    {
        base.Awake();
        PhotonRoom.Changed += RefreshRoster;
        RefreshRoster();
    }

    protected override void OnDestroy()
    {
        PhotonRoom.Changed -= RefreshRoster;
        base.OnDestroy();
    }

    // Actor -> client and client -> mode from the room's members; the local client is always listed.
    internal static void RefreshRoster()
    {
        PhotonIdToClientGuid.Items.Clear();
        ClientsModes.Items.Clear();
        foreach (var member in PhotonRoom.Members)
        {
            var client = ClientGuid.ForActor(member.Key);
            PhotonIdToClientGuid.Items[member.Key] = client;
            ClientsModes.Items[client] = member.Value ? ClientMode.GM : ClientMode.Player;
        }
        var local = ClientGuid.ForActor(PhotonRoom.LocalActor);
        if (!PhotonRoom.Members.ContainsKey(PhotonRoom.LocalActor))
            ClientsModes.Items[local] = LocalClient.IsInGmMode ? ClientMode.GM : ClientMode.Player;
    }

    internal static void Close()
    {
        InBoard = false;
        HasBoardAndIsInNominalState = false;
        CurrentBoardInfo = default;
        BoardPresentation?.Release();
        BoardPresentation = null;
        Board = null;
    }
}

public sealed class LocalClient : SimpleSingletonBehaviour<LocalClient>
{
    public static bool IsInGmMode { get; internal set; }
}

public sealed class PhotonConnectionManager : PhotonSimpleSingletonBehaviour<PhotonConnectionManager> { }

public sealed class GameViewport
{
    // The game view in bottom-origin screen pixels: the whole screen.
    public Rect GetCurrentRect() => new Rect(0, 0, Screen.width, Screen.height);
}

public sealed class GUIManager : SingletonBehaviour<GUIManager>
{
    public static bool MainMenuIsOpen { get; internal set; }
    public static GameViewport GameViewport { get; } = new GameViewport();
}

public static class GameSettings
{
    public static bool IsOpen { get; internal set; }
}

public static class AppStateManager
{
    public static bool UsingCodeInjection { get; set; }
}
