// Stand-in for the game: the host side shared by the start and the tests. It boots the game's
// singletons and Login scene, opens and leaves boards, places tiles and creatures, and sets the
// states a player would change through the game's own UI.
using System;
using Bounce.Singletons;
using ExitGames.Client.Photon;
using TaleSpire.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

public static class GameHost
{
    public const string LoginScene = "Login", BoardScene = "Board";
    public const string CopyrightLine = "Copyright © 2019-2024 the game's makers. All rights reserved.";
    static int _tileMesh;

    // Lines the game prints (e.g. "[game] tool Delete action"); without a listener they go to the console.
    public static event Action<string> Printed;

    internal static void Print(string line)
    {
        if (Printed != null) Printed(line);
        else Console.WriteLine(line);
    }

    // Makes the game's singletons (kept across scenes) and shows the Login scene. Call after
    // EngineHost.Reset() for a fresh game.
    public static void Boot()
    {
        Printed = null;
        GUIManager.MainMenuIsOpen = false;
        GameSettings.IsOpen = false;
        InputFieldManager.Active = false;
        AppStateManager.UsingCodeInjection = false;
        LocalClient.IsInGmMode = false;
        BoardToolManager.IsUIExpanded = false;
        BoardSessionManager.Close();
        PlaceableManager.Clear();
        SharedBatchRenderer.Reset();
        CreaturePresenter.All.Clear();
        BoardTool.All.Clear();

        var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        _tileMesh = PlaceableManager.Register(cube.GetComponent<MeshFilter>().sharedMesh);
        Object.Destroy(cube);

        Persistent<BoardSessionManager>("Board Session");
        var cameraObject = new GameObject("Main Camera");
        Object.DontDestroyOnLoad(cameraObject);
        var camera = cameraObject.AddComponent<Camera>();
        camera.renderingPath = RenderingPath.DeferredShading;
        cameraObject.transform.position = new Vector3(0f, 10f, -10f);
        cameraObject.transform.rotation = Quaternion.Euler(45f, 0f, 0f);
        cameraObject.AddComponent<CameraController>().CullingComputeShader = new ComputeShader("Zone Cull", "TS_Zone_CullToFace");
        Persistent<ControllerManager>("Controller Manager");
        Persistent<BoardToolManager>("Board Tools").SwitchToTool<DefaultBoardTool>();
        Persistent<LocalClient>("Local Client");
        Persistent<GUIManager>("GUI Manager");
        Persistent<CreaturePresenter>("Creature Presenter");
        var viewPoint = Persistent<ViewPointManager>("View Point Manager");
        viewPoint.TilePropOccluderShader = new Shader("Hidden/Tile Prop Occluder");
        viewPoint.StandardOccluderShader = new Shader("Hidden/Standard Occluder");
        Persistent<PhotonConnectionManager>("Photon Connection Manager");
        Persistent<EventSystem>("EventSystem");
        ShowLogin();
    }

    static T Persistent<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        return go.AddComponent<T>();
    }

    static void ShowLogin() => EngineHost.LoadScene(LoginScene, () =>
    {
        var canvas = new GameObject("Login Canvas");
        canvas.AddComponent<Canvas>();
        var text = new GameObject("Copyright Text");
        text.transform.SetParent(canvas.transform, false);
        text.AddComponent<TextMeshProUGUI>().text = CopyrightLine;
    });

    // Switches to the board scene with a fresh, empty board.
    public static void OpenBoard(Guid boardId)
    {
        BoardSessionManager.Close();
        EngineHost.LoadScene(BoardScene, () =>
        {
            BoardSessionManager.Board = new DataModel.Board();
            BoardSessionManager.BoardPresentation = new BoardPresentation();
            BoardSessionManager.CurrentBoardInfo = new BoardInfo(boardId);
            BoardSessionManager.InBoard = true;
            BoardSessionManager.HasBoardAndIsInNominalState = true;
        });
    }

    public static void LeaveBoard()
    {
        BoardSessionManager.Close();
        ShowLogin();
    }

    public static void SetGmMode(bool gm)
    {
        LocalClient.IsInGmMode = gm;
        PhotonRoom.SetLocalGm(gm);
        BoardSessionManager.RefreshRoster();
    }

    public static void SetMainMenu(bool open) => GUIManager.MainMenuIsOpen = open;
    public static void SetSettingsOpen(bool open) => GameSettings.IsOpen = open;
    public static void SetUIExpanded(bool expanded) => BoardToolManager.IsUIExpanded = expanded;
    public static void SetChatTyping(bool typing) => InputFieldManager.Active = typing;

    // A 1x1x1 tile centred at (x, 0.5, z): joins its zone's batch, counts as a board edit, and the zone presents.
    public static void PlaceTile(float x, float z)
    {
        var board = BoardSessionManager.BoardPresentation ?? throw new InvalidOperationException("No board is open.");
        var zone = board.AddTile(new Vector3(x, 0.5f, z));
        BoardSessionManager.Board.SyncworthyGameEventsCounter++;
        board.Present(zone, _tileMesh);
    }

    // A miniature (a 0.6x1x0.6 cube on the ground) at (x, z) in the board scene, drawn by a mesh renderer or a skinned
    // one; returns its index.
    public static int PlaceCreature(float x, float z, bool skinned = false)
    {
        if (!BoardSessionManager.InBoard) throw new InvalidOperationException("No board is open.");
        var root = new GameObject("Creature " + CreaturePresenter.All.Count);
        root.transform.position = new Vector3(x, 0f, z);
        var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        body.name = "Miniature";
        body.transform.SetParent(root.transform, false);
        body.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        body.transform.localScale = new Vector3(0.6f, 1f, 0.6f);
        var morph = body.AddComponent<CreatureMorph>();
        Renderer renderer = body.GetComponent<MeshRenderer>();
        if (skinned)
        {
            renderer.enabled = false;
            var skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = body.GetComponent<MeshFilter>().sharedMesh;
            renderer = skin;
        }
        morph.Renderers = new[] { renderer };
        var asset = root.AddComponent<CreatureBoardAsset>();
        asset.Morph = morph;
        return CreaturePresenter.All.IndexOf(asset);
    }

    public static void MoveCreature(int index, float x, float z) =>
        CreaturePresenter.All[index].transform.position = new Vector3(x, 0f, z);
}
