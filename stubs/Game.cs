// Stand-in for the game's own classes that the plug-in reads or calls. Each call leaves a trace a
// host can see: one log line naming it, and the state the plug-in reads back or the scene the game
// would load.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SelectableLevel
{
    public string PlanetName;
}

public class AdjacentRoomCullingModified : MonoBehaviour
{
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    // Generating a level ends by telling the clients it is done, as the round's flow does
    public void FinishGeneratingLevel()
    {
        Debug.Log("RoundManager.FinishGeneratingLevel");
        FinishGeneratingNewLevelClientRpc();
    }

    // Never inlined, so a Harmony patch on it runs for every caller
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingNewLevelClientRpc()
    {
        Debug.Log("RoundManager.FinishGeneratingNewLevelClientRpc");
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public AdjacentRoomCullingModified occlusionCuller;

    private void Awake()
    {
        Instance = this;
    }

    public void ChangeLevel(int levelID)
    {
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        Debug.Log($"StartOfRound.ChangeLevel: {levelID} {currentLevel.PlanetName}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents()
    {
        Debug.Log("StartOfRound.OnShipLandedMiscEvents");
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;

    public void CloseQuickMenu()
    {
        Debug.Log("QuickMenuManager.CloseQuickMenu");
        isMenuOpen = false;
    }

    // Leaving the game goes back to the main menu
    public void LeaveGameConfirm()
    {
        Debug.Log("QuickMenuManager.LeaveGameConfirm");
        SceneManager.LoadScene("MainMenu");
    }
}

public class PreInitSceneScript : MonoBehaviour
{
    // Either launch option goes on to the main menu
    public void ChooseLaunchOption(bool online)
    {
        Debug.Log($"PreInitSceneScript.ChooseLaunchOption: online {online}");
        SceneManager.LoadScene("MainMenu");
    }
}

public class MenuManager : MonoBehaviour
{
    public void StartHosting()
    {
        Debug.Log("MenuManager.StartHosting");
        SceneManager.LoadScene("SampleSceneRelay");
    }

    // No host runs here to join, so a client goes no further than its log line
    public void StartAClient()
    {
        Debug.Log("MenuManager.StartAClient");
    }
}

public class StartMatchLever : MonoBehaviour
{
    // The ship lands on the current level, whose scene loads beside the ship's
    public void StartGame()
    {
        Debug.Log("StartMatchLever.StartGame");
        SceneManager.LoadScene(StartOfRound.Instance.currentLevel.PlanetName, LoadSceneMode.Additive);
    }
}
