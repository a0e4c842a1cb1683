// Stand-in for the game's main menu: PreRunScript (the menu screens and the run start),
// AdaptiveButton (a menu button that calls a PreRunScript action when clicked) and ScrollableText.
using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class PreRunScript : MonoBehaviour
{
    public static PreRunScript instance;

    /// <summary>Loads the gameplay scene; the stand-in game sets it.</summary>
    public static Action loadGameScene;

    public GameObject runSettingsScreen;
    public GameObject contentWarning;
    private GameObject tutorialWarning;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (runSettingsScreen != null)
        {
            runSettingsScreen.SetActive(false);
        }
        if (tutorialWarning != null)
        {
            tutorialWarning.SetActive(false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRun()
    {
        SaveSystem.loadedRun = false;
        StartCoroutine(WaitLoad());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadRun()
    {
        if (!File.Exists(SaveSystem.SavePath))
        {
            return;
        }
        SaveSystem.loadedRun = true;
        StartCoroutine(WaitLoad());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Quit()
    {
        Application.Quit();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator WaitLoad()
    {
        yield return null;
        loadGameScene?.Invoke();
    }
}

public class AdaptiveButton : MonoBehaviour
{
    public TextMeshProUGUI text;

    /// <summary>The PreRunScript method that a click runs.</summary>
    public string action;

    /// <summary>Screen distance from the button's centre within which a click hits it.</summary>
    public float clickRadius = 60f;

    public bool overlayActive
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            PreRunScript preRun = PreRunScript.instance;
            return preRun != null &&
                   ((preRun.runSettingsScreen != null && preRun.runSettingsScreen.activeInHierarchy) ||
                    (preRun.contentWarning != null && preRun.contentWarning.activeInHierarchy));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDistanceToCursor()
    {
        return Vector2.Distance(transform.position, Input.mousePosition);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!overlayActive && Input.GetMouseButtonDown(0) && GetDistanceToCursor() < clickRadius)
        {
            Clicked();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clicked()
    {
        if (PreRunScript.instance != null && !string.IsNullOrEmpty(action))
        {
            PreRunScript.instance.SendMessage(action, SendMessageOptions.DontRequireReceiver);
        }
    }
}

public class ScrollableText : MonoBehaviour
{
    public static bool textExists;

    private void OnEnable()
    {
        textExists = true;
    }

    private void OnDisable()
    {
        textExists = false;
    }
}
