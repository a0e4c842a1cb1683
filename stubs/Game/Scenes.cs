// The stand-in game's scenes, built in code: the main menu (with the objects the plug-in looks up) and
// the gameplay scene.
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Game
{
    public static class Scenes
    {
        public const string MainMenu = "MainMenu";
        public const string Gameplay = "Gameplay";

        public static void LoadMainMenu() => SceneManager.StandInLoadScene(MainMenu, BuildMainMenu);

        private static GameObject Ui(string name, Transform parent, params System.Type[] components)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (var type in components) go.AddComponent(type);
            return go;
        }

        private static void BuildMainMenu()
        {
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();

            new GameObject("EventSystem").AddComponent<EventSystem>();

            var canvas = Ui("Canvas", null, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var background = Ui("MenuBackground", canvas.transform, typeof(Image));
            Ui("BackMountains", background.transform, typeof(Image));
            Ui("MidMountains", background.transform, typeof(Image));
            Ui("FrontMountains", background.transform, typeof(Image));

            var preRunObject = new GameObject("PreRunScript");
            var preRun = preRunObject.AddComponent<PreRunScript>();
            preRun.runSettingsScreen = Ui("RunSettings", canvas.transform, typeof(Image));
            preRun.contentWarning = Ui("ContentWarning", canvas.transform, typeof(Image));
            preRun.runSettingsScreen.SetActive(false);
            preRun.contentWarning.SetActive(false);
            PreRunScript.loadGameScene = LoadGameplay;

            AddMenuButton(canvas.transform, "StartButton", "Start Run", "StartRun", new Vector2(960f, 600f));
            AddMenuButton(canvas.transform, "LoadButton", "Load Run", "LoadRun", new Vector2(960f, 480f));

            // Quit is a UI button (a Selectable), clicked through the EventSystem.
            var quit = Ui("QuitButton", canvas.transform, typeof(Image), typeof(Button));
            quit.transform.position = new Vector2(960f, 360f);
            quit.GetComponent<Button>().onClick.AddListener(() => PreRunScript.instance.Quit());
            Ui("Text", quit.transform, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = "Quit";
        }

        private static void AddMenuButton(Transform parent, string name, string label, string action, Vector2 screenPosition)
        {
            var button = Ui(name, parent);
            button.transform.position = screenPosition;
            var adaptive = button.AddComponent<AdaptiveButton>();
            adaptive.action = action;
            var text = Ui("Text", button.transform, typeof(TextMeshProUGUI));
            adaptive.text = text.GetComponent<TextMeshProUGUI>();
            adaptive.text.text = label;
        }

        public static void LoadGameplay() => SceneManager.StandInLoadScene(Gameplay, BuildGameplay);

        private static void BuildGameplay()
        {
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            new GameObject("FluidManager").AddComponent<FluidManager>();
            new GameObject("PauseHandler").AddComponent<PauseHandler>();
            new GameObject("GlobalDark").AddComponent<GlobalDark>();

            var player = new GameObject("Player");
            foreach (var limbName in new[] { "UpTorso", "FootF", "FootB" })
            {
                var limb = new GameObject(limbName);
                limb.transform.SetParent(player.transform, false);
                limb.transform.localPosition = limbName == "UpTorso" ? new Vector3(0f, 0.3f) : new Vector3(limbName == "FootF" ? 0.15f : -0.15f, -0.6f);
                limb.AddComponent<BoxCollider2D>().size = new Vector2(0.5f, 0.6f);
                limb.AddComponent<Limb>();
            }
            var body = player.AddComponent<Body>();
            var playerCamera = camera.AddComponent<PlayerCamera>();
            playerCamera.body = body;
            playerCamera.hoverSquare = new GameObject("HoverSquare").AddComponent<SpriteRenderer>();

            new GameObject("World").AddComponent<WorldGeneration>();
        }
    }
}
