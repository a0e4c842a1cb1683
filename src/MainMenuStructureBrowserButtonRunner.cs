/*
 * Places a "Structure Browser" hotspot on the main menu and drives its hover fade and click.
 * BeginSetup starts a coroutine that retries once per frame until the menu is ready. It then
 * builds, or reuses by name, a full-screen image under Canvas/MenuBackground with an outline
 * child, an invisible click region and a hover label, and hands these to
 * MainMenuStructureBrowserAdaptiveVisual. That component checks the cursor against the click
 * region every frame, fades the outline and label, and opens CommunityStructureBrowserUI on a left
 * click. If MainMenuStructureBrowserButton reports the button hidden, setup removes any existing
 * button instead of building one.
 */
using System.Collections;
using System.Linq;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Custom_Structures;

internal sealed class MainMenuStructureBrowserButtonRunner : MonoBehaviour
{
    private const string CanvasName = "Canvas";
    private const string MenuBackgroundName = "MenuBackground";
    private const string BackMountainsName = "BackMountains";
    private const string MidMountainsName = "MidMountains";
    private const string NewButtonName = "MoreStructures_StructureBrowserButton";
    private const string BaseSpriteFileName = "superStructure.png";
    private const string OutlineSpriteFileName = "superStructureOutline.png";
    private const string OutlineChildName = "Outline";
    private const string ClickableChildName = "AdaptiveClickable";
    private const string HoverLabelName = "HoverLabel";
    /// <summary>
    /// The click region's anchors are fractions of the parent rect, so it covers 55% to 80% of the
    /// width and height whatever the screen size.
    /// </summary>
    private static readonly Vector2 FallbackClickAnchorMin = new(0.55f, 0.55f);
    private static readonly Vector2 FallbackClickAnchorMax = new(0.8f, 0.8f);
    private ManualLogSource? _logger;
    /// <summary>
    /// Holds the running setup coroutine so a second BeginSetup can stop it first; SetupWhenReady
    /// clears it when it finishes.
    /// </summary>
    private Coroutine? _setupRoutine;

    public void SetLogger(ManualLogSource logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Outside the main menu this only cancels pending setup; otherwise it restarts setup, so at
    /// most one SetupWhenReady runs per runner.
    /// </summary>
    public void BeginSetup()
    {
        if (!MainMenuStructureBrowserButton.IsMainMenuActive())
        {
            if (_setupRoutine != null)
            {
                StopCoroutine(_setupRoutine);
                _setupRoutine = null;
            }
            return;
        }

        if (_setupRoutine != null)
        {
            StopCoroutine(_setupRoutine);
        }

        _setupRoutine = StartCoroutine(SetupWhenReady());
    }

    /// <summary>
    /// There is no frame limit: it keeps polling until the button is hidden or a build succeeds, or
    /// until BeginSetup stops it.
    /// </summary>
    private IEnumerator SetupWhenReady()
    {
        while (true)
        {
            if (MainMenuStructureBrowserButton.IsMenuButtonHidden())
            {
                RemoveExistingButton();
                _setupRoutine = null;
                yield break;
            }

            // The readiness check runs first, so the hierarchy is only touched once the menu is
            // usable; a false result from TryCreateButton, such as mountains not found yet, just
            // retries next frame.
            if (CanBuildNow() && TryCreateButton())
            {
                _setupRoutine = null;
                yield break;
            }

            yield return null;
        }
    }

    /// <summary>
    /// Follows the same Canvas/MenuBackground path as TryCreateButton; if any link is missing,
    /// nothing is destroyed.
    /// </summary>
    private void RemoveExistingButton()
    {
        var canvas = GameObject.Find(CanvasName);
        var menuBackground = canvas != null ? canvas.transform.Find(MenuBackgroundName) : null;
        var existingButton = menuBackground != null ? menuBackground.Find(NewButtonName) : null;
        if (existingButton != null)
        {
            Destroy(existingButton.gameObject);
        }
    }

    private bool CanBuildNow()
    {
        if (!MainMenuStructureBrowserButton.IsMainMenuActive())
        {
            return false;
        }

        var preRun = PreRunScript.instance;
        if (preRun == null)
        {
            return false;
        }

        // A visible content warning postpones the build until the player dismisses it.
        if (preRun.contentWarning != null && preRun.contentWarning.activeSelf)
        {
            return false;
        }

        if (ScrollableText.textExists)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns false while the expected hierarchy is incomplete. Because every object is looked up
    /// by name before it is created, a repeat call restyles the existing button rather than adding
    /// a duplicate.
    /// </summary>
    private bool TryCreateButton()
    {
        var canvas = GameObject.Find(CanvasName);
        if (canvas == null)
        {
            return false;
        }

        var menuBackground = canvas.transform.Find(MenuBackgroundName);
        if (menuBackground == null)
        {
            return false;
        }

        var backMountains = menuBackground.Find(BackMountainsName);
        var midMountains = menuBackground.Find(MidMountainsName);
        if (backMountains == null || midMountains == null)
        {
            return false;
        }

        var existing = menuBackground.Find(NewButtonName);
        var newButtonObject = existing != null ? existing.gameObject : new GameObject(
            NewButtonName,
            typeof(RectTransform),
            typeof(Image));

        newButtonObject.name = NewButtonName;
        // Passing false keeps the local layout values instead of converting the object's world
        // position into the new parent's space.
        newButtonObject.transform.SetParent(menuBackground, false);

        var newRect = newButtonObject.GetComponent<RectTransform>();
        if (newRect == null)
        {
            newRect = newButtonObject.AddComponent<RectTransform>();
        }

        var baseImage = newButtonObject.GetComponent<Image>();
        if (baseImage == null)
        {
            baseImage = newButtonObject.AddComponent<Image>();
        }

        if (newRect == null || baseImage == null)
        {
            return false;
        }

        // Both sprites load at 100 pixels per unit with bilinear filtering; the base sprite also
        // goes to EnsureClickableRect.
        var baseSprite = EmbeddedSpriteLoader.LoadEmbeddedSprite(BaseSpriteFileName, 100f, FilterMode.Bilinear);
        var outlineSprite = EmbeddedSpriteLoader.LoadEmbeddedSprite(OutlineSpriteFileName, 100f, FilterMode.Bilinear);

        ConfigureFullscreenRect(newRect);

        baseImage.sprite = baseSprite;
        baseImage.type = Image.Type.Simple;
        baseImage.color = Color.white;
        baseImage.preserveAspect = false;
        // Neither full-screen image is a raycast target, so they do not swallow pointer events
        // meant for other menu elements; hovering is hit-tested by hand in the visual component.
        baseImage.raycastTarget = false;
        baseImage.enabled = true;
        baseImage.canvasRenderer.SetAlpha(1f);
        baseImage.material = null;

        var outlineImage = EnsureOutlineImage(newRect);
        outlineImage.sprite = outlineSprite;
        outlineImage.type = Image.Type.Simple;
        outlineImage.color = Color.white;
        outlineImage.preserveAspect = false;
        outlineImage.raycastTarget = false;
        outlineImage.enabled = true;
        outlineImage.canvasRenderer.SetAlpha(1f);
        outlineImage.material = null;
        // The outline starts at alpha 0.025, the same as the idle target in Update, so it does not
        // fade on its first frame.
        outlineImage.color = new Color(1f, 1f, 1f, 0.025f);

        // Places the button just after whichever mountain layer comes first, so it draws above
        // that layer; for example, BackMountains at index 3 and MidMountains at index 5 give index
        // 4.
        var siblingIndex = Mathf.Min(backMountains.GetSiblingIndex(), midMountains.GetSiblingIndex()) + 1;
        newRect.SetSiblingIndex(siblingIndex);

        var clickRect = EnsureClickableRect(newRect, baseSprite);
        var hoverText = EnsureHoverLabel(newRect);

        var adaptiveVisual = newButtonObject.GetComponent<MainMenuStructureBrowserAdaptiveVisual>();
        if (adaptiveVisual == null)
        {
            adaptiveVisual = newButtonObject.AddComponent<MainMenuStructureBrowserAdaptiveVisual>();
        }
        // Initialize may receive nulls, since each Ensure helper returns null when given a null
        // parent; Update handles a null overlay or label.
        adaptiveVisual.Initialize(clickRect, outlineImage, hoverText);

        return true;
    }

    /// <summary>
    /// Copies layout fields; the offsets are assigned after sizeDelta and anchoredPosition, so they
    /// fix the final edges.
    /// </summary>
    private static void CopyRectTransform(RectTransform from, RectTransform to)
    {
        to.anchorMin = from.anchorMin;
        to.anchorMax = from.anchorMax;
        to.pivot = from.pivot;
        to.sizeDelta = from.sizeDelta;
        to.anchoredPosition = from.anchoredPosition;
        to.offsetMin = from.offsetMin;
        to.offsetMax = from.offsetMax;
        to.localScale = from.localScale;
        to.localRotation = from.localRotation;
    }

    /// <summary>
    /// Stretches the rect to exactly fill its parent: anchors 0 to 1 with zero offsets and identity
    /// scale and rotation.
    /// </summary>
    private static void ConfigureFullscreenRect(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.anchoredPosition3D = Vector3.zero;
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
    }

    private static Image? EnsureOutlineImage(RectTransform parentRect)
    {
        if (parentRect == null)
        {
            return null;
        }

        var outlineExisting = parentRect.Find(OutlineChildName);
        var outlineObject = outlineExisting != null ? outlineExisting.gameObject : new GameObject(
            OutlineChildName,
            typeof(RectTransform),
            typeof(Image));

        outlineObject.transform.SetParent(parentRect, false);

        var outlineRect = outlineObject.GetComponent<RectTransform>();
        if (outlineRect == null)
        {
            outlineRect = outlineObject.AddComponent<RectTransform>();
        }

        ConfigureFullscreenRect(outlineRect);
        // Moving the outline to the last sibling draws it above the parent's base image and over
        // any children added before it.
        outlineRect.SetAsLastSibling();

        var outlineImage = outlineObject.GetComponent<Image>();
        if (outlineImage == null)
        {
            outlineImage = outlineObject.AddComponent<Image>();
        }

        return outlineImage;
    }

    /// <summary>
    /// The clickable child has no graphic; its rect serves only as geometry for the cursor test.
    /// </summary>
    private RectTransform? EnsureClickableRect(RectTransform parentRect, Sprite boundsSprite)
    {
        if (parentRect == null)
        {
            return null;
        }

        var existing = parentRect.Find(ClickableChildName);
        var clickObject = existing != null ? existing.gameObject : new GameObject(
            ClickableChildName,
            typeof(RectTransform));

        clickObject.transform.SetParent(parentRect, false);

        var clickRect = clickObject.GetComponent<RectTransform>();
        if (clickRect == null)
        {
            clickRect = clickObject.AddComponent<RectTransform>();
        }

        ConfigureClickableRect(clickRect, boundsSprite);

        return clickRect;
    }

    private static TextMeshProUGUI? EnsureHoverLabel(RectTransform parentRect)
    {
        if (parentRect == null)
        {
            return null;
        }

        var existing = parentRect.Find(HoverLabelName);
        var labelObject = existing != null ? existing.gameObject : new GameObject(
            HoverLabelName,
            typeof(RectTransform),
            typeof(TextMeshProUGUI));

        labelObject.transform.SetParent(parentRect, false);

        var labelRect = labelObject.GetComponent<RectTransform>();
        if (labelRect == null)
        {
            labelRect = labelObject.AddComponent<RectTransform>();
        }

        // Centered on the parent and shifted 290 units right and 300 up, in a 900 by 140 box.
        labelRect.anchorMin = new Vector2(0.5f, 0.5f);
        labelRect.anchorMax = new Vector2(0.5f, 0.5f);
        labelRect.pivot = new Vector2(0.5f, 0.5f);
        labelRect.anchoredPosition = new Vector2(290f, 300f);
        labelRect.sizeDelta = new Vector2(900f, 140f);
        labelRect.localScale = Vector3.one;

        var label = labelObject.GetComponent<TextMeshProUGUI>();
        if (label == null)
        {
            label = labelObject.AddComponent<TextMeshProUGUI>();
        }

        ApplyAdaptiveLabelStyle(label);
        label.text = "Structure Browser";
        // Alpha 0 keeps the label invisible until hover fades it in.
        label.color = new Color(1f, 1f, 1f, 0f);
        label.raycastTarget = false;
        // As the last sibling the label draws over the outline; it is created after the outline,
        // so this order holds.
        labelRect.SetAsLastSibling();
        return label;
    }

    /// <summary>
    /// Styles the label from the first AdaptiveButton that has text. Failing that, it uses the
    /// first TMP text with a font, centered and unwrapped; failing that, TMP's default font at size
    /// 48. If none exist, the label keeps its component defaults.
    /// </summary>
    private static void ApplyAdaptiveLabelStyle(TextMeshProUGUI target)
    {
        if (target == null)
        {
            return;
        }

        var adaptiveButton = FindObjectsOfType<AdaptiveButton>().FirstOrDefault(button => button != null && button.text != null);
        var sample = adaptiveButton != null ? adaptiveButton.text : null;
        if (sample != null)
        {
            target.font = sample.font;
            target.fontMaterial = sample.fontMaterial;
            target.fontSize = sample.fontSize;
            target.alignment = sample.alignment;
            target.enableWordWrapping = sample.enableWordWrapping;
            target.lineSpacing = sample.lineSpacing;
            target.characterSpacing = sample.characterSpacing;
            return;
        }

        var anyText = FindObjectsOfType<TMP_Text>().FirstOrDefault(t => t != null && t.font != null);
        if (anyText != null)
        {
            target.font = anyText.font;
            target.fontMaterial = anyText.fontMaterial;
            target.fontSize = anyText.fontSize;
            target.alignment = TextAlignmentOptions.Center;
            target.enableWordWrapping = false;
            return;
        }

        if (TMP_Settings.defaultFontAsset != null)
        {
            target.font = TMP_Settings.defaultFontAsset;
            target.fontSize = 48f;
            target.alignment = TextAlignmentOptions.Center;
            target.enableWordWrapping = false;
        }
    }

    /// <summary>
    /// Always applies the fallback anchors; with a 1920 by 1080 parent the region spans x 1056 to
    /// 1536 and y 594 to 864.
    /// </summary>
    private void ConfigureClickableRect(RectTransform clickRect, Sprite boundsSprite)
    {
        if (clickRect == null)
        {
            return;
        }

        ApplyClickRectAnchors(
            clickRect,
            FallbackClickAnchorMin.x,
            FallbackClickAnchorMax.x,
            FallbackClickAnchorMin.y,
            FallbackClickAnchorMax.y);
    }

    private static void ApplyClickRectAnchors(RectTransform clickRect, float xMin, float xMax, float yMin, float yMax)
    {
        if (clickRect == null)
        {
            return;
        }

        clickRect.anchorMin = new Vector2(xMin, yMin);
        clickRect.anchorMax = new Vector2(xMax, yMax);
        clickRect.pivot = new Vector2(0.5f, 0.5f);
        clickRect.offsetMin = Vector2.zero;
        clickRect.offsetMax = Vector2.zero;
        clickRect.anchoredPosition3D = Vector3.zero;
        clickRect.localScale = Vector3.one;
        clickRect.localRotation = Quaternion.identity;
    }
}

/// <summary>
/// Per-frame hover, fade and click handling for the button built by
/// MainMenuStructureBrowserButtonRunner.
/// </summary>
internal sealed class MainMenuStructureBrowserAdaptiveVisual : MonoBehaviour
{
    private RectTransform? _clickRect;
    private Image? _overlayImage;
    private TextMeshProUGUI? _hoverLabel;
    /// <summary>
    /// Starting at -1, which no target (0, 0.025 or 1) equals, forces the first Update to apply
    /// alpha.
    /// </summary>
    private float _lastOverlayTargetAlpha = -1f;
    private float _lastLabelTargetAlpha = -1f;

    public void Initialize(RectTransform? clickRect, Image? overlayImage, TextMeshProUGUI? hoverLabel)
    {
        _clickRect = clickRect;
        _overlayImage = overlayImage;
        _hoverLabel = hoverLabel;
    }

    /// <summary>
    /// While main menu input is blocked, hovering is treated as false, so the visuals fade to idle
    /// and clicks are ignored.
    /// </summary>
    private bool OverlayActive => MainMenuStructureBrowserButton.IsMainMenuInputBlocked(PreRunScript.instance);

    private void Update()
    {
        if (MainMenuStructureBrowserButton.IsMainMenuActive() == false)
        {
            return;
        }

        if (_clickRect == null)
        {
            return;
        }

        var hovered = IsCursorInsideClickRect();

        if (OverlayActive)
        {
            hovered = false;
        }

        // At idle the outline stays faintly visible at 0.025 instead of vanishing.
        var overlayTargetAlpha = hovered ? 1f : 0.025f;
        if (_overlayImage != null)
        {
            ApplyImageAlpha(_overlayImage, overlayTargetAlpha, ref _lastOverlayTargetAlpha);
        }

        var labelTargetAlpha = hovered ? 1f : 0f;
        if (_hoverLabel != null)
        {
            ApplyTextAlpha(_hoverLabel, labelTargetAlpha, ref _lastLabelTargetAlpha);
        }

        // Opens the browser only on the frame the left button goes down, while hovered and while
        // clicking is enabled.
        if (Input.GetMouseButtonDown(0) && hovered && MainMenuStructureBrowserButton.ClickActionEnabled)
        {
            CommunityStructureBrowserUI.Show();
        }
    }

    /// <summary>
    /// The null camera treats the mouse position as raw screen coordinates, which suits a Screen
    /// Space Overlay canvas; the resulting point is relative to the pivot, matching rect.
    /// </summary>
    private bool IsCursorInsideClickRect()
    {
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            _clickRect,
            Input.mousePosition,
            null,
            out var localPoint);

        return _clickRect!.rect.Contains(localPoint);
    }

    /// <summary>
    /// Alpha moves toward the target by 3 per unscaled second, so going from 0.025 to 1 takes about
    /// 0.33 s, even while timeScale is 0. Work is skipped only when the target is unchanged and
    /// alpha is within 0.002 of it.
    /// </summary>
    private static void ApplyImageAlpha(Image image, float targetAlpha, ref float lastTargetAlpha)
    {
        var c = image.color;
        if (Mathf.Approximately(lastTargetAlpha, targetAlpha) && Mathf.Abs(c.a - targetAlpha) <= 0.002f)
        {
            return;
        }

        lastTargetAlpha = targetAlpha;
        image.color = new Color(c.r, c.g, c.b, Mathf.MoveTowards(c.a, targetAlpha, Time.unscaledDeltaTime * 3f));
    }

    /// <summary>
    /// Same stepping and skip rule as ApplyImageAlpha, applied to the label's text color; 0 to 1
    /// takes about 0.33 s.
    /// </summary>
    private static void ApplyTextAlpha(TextMeshProUGUI text, float targetAlpha, ref float lastTargetAlpha)
    {
        var c = text.color;
        if (Mathf.Approximately(lastTargetAlpha, targetAlpha) && Mathf.Abs(c.a - targetAlpha) <= 0.002f)
        {
            return;
        }

        lastTargetAlpha = targetAlpha;
        text.color = new Color(c.r, c.g, c.b, Mathf.MoveTowards(c.a, targetAlpha, Time.unscaledDeltaTime * 3f));
    }
}
