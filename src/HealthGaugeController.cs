/*
 * Links a HealthComponent to an on-screen gauge. Vertical mouse drags, gated by a
 * DragScreenToParam found on the current Live2D model, add health. Optional per-second
 * auto-increase and decay run in Update. Each change through SetHealth, AddHealth or
 * SubtractHealth refreshes three things: the rounded text, a glow material swapped onto an Image
 * at full health, and the locking of chosen LeanButtons near max. _lastHealth lets Update pick up
 * changes made elsewhere. On each model load the drag source is looked up again from the new
 * model.
 */
using Raldator.HealthSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HealthGaugeController : MonoBehaviour
{
    [Header("対象のヘルス")]
    public HealthComponent health;
    [Header("ヘルス値を表示するテキスト")]
    public TextMeshProUGUI healthText;
    [Header("有効化時にヘルスを 0 にリセットする")]
    public bool resetOnEnable = true;
    /// <summary>
    /// Vertical drag distance is divided by this value. For example, 100 pixels at 50 gives 2
    /// health.
    /// </summary>
    [Header("上方向ドラッグの感度 (ピクセル/ヘルス)")]
    public float pixelsPerHealth = 50f;
    /// <summary>
    /// Decay only applies while not dragging and while health is strictly between 0 and max, so a
    /// full gauge stays full.
    /// </summary>
    [Header("ドラッグしていないときの減少速度 (ヘルス/秒)")]
    public float decayPerSecond = 0f;
    [Header("ボタンを押している間の自動増加速度 (ヘルス/秒)")]
    public float autoIncreasePerSecond = 0f;
    [Tooltip("UIボタンでトグルする自動増加フラグ")]
    public bool autoIncreaseEnabled = false;
    [Header("Max Health Glow")]
    public bool enableGlowOnMax = true;
    public Image glowTargetImage;
    public Material glowMaterial;
    [Range(0f, 1f)]
    public float glowStrengthOn = 0.7f;
    [Range(0f, 1f)]
    public float glowStrengthOff = 0f;
    [Header("ドラッグ判定ソース")]
    public DragScreenToParam dragSource;
    [Header("最大ヘルス時のLeanButtonロック")]
    [Tooltip("最大ヘルス中に押せなくするLeanButtonを指定")]
    public Lean.Gui.LeanButton[] lockLeanButtonsOnMaxHealth;
    [Header("モデル切替時のLeanToggle初期化")]
    [Tooltip("モデル切替時にOFFへ戻したいLeanToggleを指定")]
    public Lean.Gui.LeanToggle[] resetLeanTogglesOnModelSwitch;

    private bool _dragging;
    /// <summary>
    /// Starts at -1 so the first comparison in Update differs from any real health value and forces
    /// a refresh.
    /// </summary>
    private float _lastHealth = -1f;
    private S_Live2DController _controller;
    private Material _originalMaterial;
    private Material _glowMaterialInstance;
    private bool _glowApplied;
    /// <summary>
    /// Remembers the last applied lock state, so that unforced updates only touch the buttons when
    /// the state flips.
    /// </summary>
    private bool _leanButtonsLockedByMaxHealth;

    public float CurrentHealth => health != null ? health.CurrentHealth : 0f;
    public float MaxHealth => health != null ? health.MaxHealth : 0f;

    /// <summary>
    /// Editor Reset fills any empty references from this object's hierarchy, so a freshly added
    /// component is wired up.
    /// </summary>
    private void Reset()
    {
        ResolveHealth();
        ResolveHealthText();
        ResolveGlowTarget();
        ResolveLeanButtons();
        ResolveResetToggles();
    }

    private void OnEnable()
    {
        ResolveController();
        ResolveHealth();
        ResolveHealthText();
        ResolveDragSource();
        ResolveGlowTarget();
        ResolveLeanButtons();
        ResolveResetToggles();

        // Removing the handler before adding it keeps it attached once even if OnEnable runs
        // again.
        if (_controller != null)
        {
            _controller.ModelLoaded -= OnControllerModelLoaded;
            _controller.ModelLoaded += OnControllerModelLoaded;
        }

        // With resetOnEnable, SetHealth(0) refreshes text, glow and button lock itself. Otherwise
        // only the text is refreshed here, and the forced glow and lock updates below cover the
        // rest.
        if (resetOnEnable && health != null)
        {
            SetHealth(0f);
        }
        else
        {
            UpdateHealthText(false);
        }

        UpdateGlow(true);
        UpdateLeanButtonLockByHealth(true);
        // This static LeanTouch event is removed in OnDisable, so the handler only runs while the
        // component is enabled.
        Lean.Touch.LeanTouch.OnFingerUpdate += HandleFingerUpdate;
    }

    private void Start()
    {
        // Start repeats every lookup and forces the glow and lock state once more, without
        // resetting health.
        ResolveController();
        ResolveHealth();
        ResolveHealthText();
        ResolveDragSource();
        ResolveGlowTarget();
        ResolveLeanButtons();
        ResolveResetToggles();
        UpdateHealthText(false);
        UpdateGlow(true);
        UpdateLeanButtonLockByHealth(true);
    }

    private void Update()
    {
        // Auto-increase stops once current health reaches MaxHealth.
        if (autoIncreaseEnabled && autoIncreasePerSecond > 0f && health != null && health.CurrentHealth < health.MaxHealth)
        {
            float delta = autoIncreasePerSecond * Time.deltaTime;
            AddHealth(delta);
        }

        if (!_dragging && decayPerSecond > 0f && health != null && health.CurrentHealth > 0f && health.CurrentHealth < health.MaxHealth)
        {
            float delta = decayPerSecond * Time.deltaTime;
            SubtractHealth(delta);
        }

        // Catches health changes made outside this class, such as direct calls on the
        // HealthComponent, by comparing against _lastHealth.
        if (health != null && health.CurrentHealth != _lastHealth)
        {
            UpdateHealthText(false);
            UpdateGlow(false);
            UpdateLeanButtonLockByHealth(false);
        }
    }

    private void OnDisable()
    {
        if (_controller != null)
        {
            _controller.ModelLoaded -= OnControllerModelLoaded;
        }

        Lean.Touch.LeanTouch.OnFingerUpdate -= HandleFingerUpdate;
    }

    private void OnDestroy()
    {
        // The glow material copy belongs to this gauge and is released with it.
        if (_glowMaterialInstance != null)
        {
            Destroy(_glowMaterialInstance);
        }
    }

    public void SetHealth(float value)
    {
        if (health == null)
        {
            return;
        }

        // Clamped to 0..MaxHealth, so SetHealth(150) with a max of 100 stores 100.
        float clampedValue = Mathf.Clamp(value, 0f, health.MaxHealth);
        health.SetHealth(clampedValue);
        UpdateHealthText(true);
        UpdateGlow(true);
        UpdateLeanButtonLockByHealth(true);
    }

    /// <summary>HealthComponentの回復（死亡中は生き返る）を使って加算（0以下だと何もしない）</summary>
    public void AddHealth(float amount)
    {
        if (health == null || amount <= 0f)
        {
            return;
        }
        // When IsAlive is false, the value is set directly through SetHealth (clamped to max)
        // instead of calling AddHealth on the component.
        if (!health.IsAlive)
        {
            SetHealth(amount);
            return;
        }
        health.AddHealth(amount);
        UpdateHealthText(true);
        UpdateGlow(true);
        UpdateLeanButtonLockByHealth(true);
    }

    /// <summary>HealthComponentのダメージ処理で減算（0以下だと何もしない）</summary>
    public void SubtractHealth(float amount)
    {
        if (health == null || amount <= 0f)
        {
            return;
        }
        health.ApplyDamage(amount);
        UpdateHealthText(true);
        UpdateGlow(true);
        UpdateLeanButtonLockByHealth(true);
    }

    private void ResolveHealth()
    {
        if (health == null)
        {
            health = GetComponent<HealthComponent>();
        }

        if (health == null)
        {
            health = GetComponentInChildren<HealthComponent>(true);
        }
    }

    private void ResolveHealthText()
    {
        if (healthText != null)
        {
            return;
        }

        Transform hit = FindChildByName(transform, "HealthText");
        if (hit != null)
        {
            healthText = hit.GetComponent<TextMeshProUGUI>();
        }
    }

    private void ResolveDragSource()
    {
        ResolveController();

        // A DragScreenToParam under the current model is preferred. Otherwise the existing
        // reference is kept, or, when empty, the first one in the scene is used.
        if (_controller != null && _controller.IsModelReady && _controller.CurrentModel != null)
        {
            dragSource = _controller.CurrentModel.GetComponentInChildren<DragScreenToParam>(true);
            if (dragSource != null)
            {
                return;
            }
        }

        if (dragSource == null)
        {
            dragSource = FindObjectOfType<DragScreenToParam>();
        }
    }

    private void ResolveGlowTarget()
    {
        if (glowTargetImage == null)
        {
            glowTargetImage = GetComponentInChildren<Image>(true);
        }

        // The Image's material is captured once, so ClearGlow can always restore it after the glow
        // copy has been swapped in.
        if (glowTargetImage != null && _originalMaterial == null)
        {
            _originalMaterial = glowTargetImage.material;
        }
    }

    private void ResolveLeanButtons()
    {
        // Both empty and null arrays fall back to every LeanButton below this object, inactive
        // ones included.
        if (lockLeanButtonsOnMaxHealth == null || lockLeanButtonsOnMaxHealth.Length == 0)
        {
            lockLeanButtonsOnMaxHealth = GetComponentsInChildren<Lean.Gui.LeanButton>(true);
        }
    }

    private void ResolveResetToggles()
    {
        if (resetLeanTogglesOnModelSwitch == null || resetLeanTogglesOnModelSwitch.Length == 0)
        {
            resetLeanTogglesOnModelSwitch = GetComponentsInChildren<Lean.Gui.LeanToggle>(true);
        }
    }

    private bool IsAtMaxHealth()
    {
        if (health == null || health.MaxHealth <= 0f)
        {
            return false;
        }

        // A 0.0001 tolerance means that, with a max of 100, a current value of 99.99995 still
        // counts as full. A max of 0 or less never counts as full.
        return health.CurrentHealth >= health.MaxHealth - 0.0001f;
    }

    private void UpdateLeanButtonLockByHealth(bool force)
    {
        bool shouldLock = IsAtMaxHealth();

        // Unforced calls only apply the lock when shouldLock differs from the last applied state;
        // forced calls always reapply it.
        if (!force && shouldLock == _leanButtonsLockedByMaxHealth)
        {
            return;
        }

        _leanButtonsLockedByMaxHealth = shouldLock;
        SetLeanButtonsInteractable(!shouldLock);
    }

    private void SetLeanButtonsInteractable(bool interactable)
    {
        if (lockLeanButtonsOnMaxHealth == null)
        {
            return;
        }

        for (int i = 0; i < lockLeanButtonsOnMaxHealth.Length; i++)
        {
            Lean.Gui.LeanButton button = lockLeanButtonsOnMaxHealth[i];
            if (button != null)
            {
                button.interactable = interactable;
            }
        }
    }

    /// <summary>
    /// モデル切替時に、このHealthGaugeControllerが担当するLeanButtonを
    /// クリック可能な状態へ戻す。
    /// このHealthGaugeControllerがロック担当していないLeanButtonには影響しない。
    /// </summary>
    public void OnModelSwitchedResetLeanButtons()
    {
        ResolveLeanButtons();
        // First unlock every button unconditionally, then re-evaluate with force, so the buttons
        // are locked again if health is still at max.
        _leanButtonsLockedByMaxHealth = false;
        SetLeanButtonsInteractable(true);
        UpdateLeanButtonLockByHealth(true);
    }

    /// <summary>
    /// モデル切替時に、担当するLeanToggleをOFFへ戻し、自動増加も止める。
    /// </summary>
    public void OnModelSwitchedResetLeanToggles()
    {
        ResolveResetToggles();
        if (resetLeanTogglesOnModelSwitch == null)
        {
            return;
        }

        for (int i = 0; i < resetLeanTogglesOnModelSwitch.Length; i++)
        {
            Lean.Gui.LeanToggle toggle = resetLeanTogglesOnModelSwitch[i];
            if (toggle != null && toggle.On)
            {
                toggle.TurnOff();
            }
        }

        // Auto-increase is cleared after the toggles, so it ends up off even if a toggle callback
        // turned it on.
        autoIncreaseEnabled = false;
    }

    public void ToggleAutoIncrease()
    {
        autoIncreaseEnabled = !autoIncreaseEnabled;
    }

    public void EnableAutoIncrease() => autoIncreaseEnabled = true;
    public void DisableAutoIncrease() => autoIncreaseEnabled = false;

    private void HandleFingerUpdate(Lean.Touch.LeanFinger finger)
    {
        // Only the finger with index -1 is handled, and only while the left mouse button is held.
        // Every other case clears _dragging, so decay can resume.
        if (finger.Index != -1 || !Input.GetMouseButton(0))
        {
            _dragging = false;
            return;
        }

        if (health == null)
        {
            _dragging = false;
            return;
        }

        // While the controller reports the model as not ready, drags add no health.
        if (_controller != null && !_controller.IsModelReady)
        {
            _dragging = false;
            return;
        }

        if (dragSource == null)
        {
            ResolveDragSource();
        }

        // The drag source decides whether a drag may raise health; when it refuses, the drag
        // counts as not dragging.
        if (dragSource == null || !dragSource.IsHealthIncreaseAllowed())
        {
            _dragging = false;
            return;
        }

        // Set before the zero-delta check, so a held but unmoving drag still pauses decay.
        _dragging = true;

        // The absolute value is used, so dragging down raises health just like dragging up.
        float dy = Mathf.Abs(finger.ScreenDelta.y);
        if (dy <= 0f)
        {
            return;
        }

        float delta = dy / pixelsPerHealth;
        AddHealth(delta);
    }

    private static Transform FindChildByName(Transform root, string childName)
    {
        if (root == null)
        {
            return null;
        }

        // Passing true includes inactive children. The match is by exact name, and the first hit
        // in GetComponentsInChildren order wins.
        Transform[] all = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i].name == childName)
            {
                return all[i];
            }
        }

        return null;
    }

    private void UpdateHealthText(bool force)
    {
        if (health == null)
        {
            return;
        }

        // An unforced call with unchanged health skips the text update. A missing text component
        // still updates _lastHealth.
        if (!force && _lastHealth == health.CurrentHealth)
        {
            return;
        }

        _lastHealth = health.CurrentHealth;

        if (healthText != null)
        {
            // The value is rounded for display only, so 49.6 shows as 50 while the stored health
            // stays fractional.
            int displayValue = Mathf.RoundToInt(health.CurrentHealth);
            healthText.text = displayValue.ToString();
        }
    }

    private void UpdateGlow(bool force)
    {
        if (!enableGlowOnMax || health == null || glowTargetImage == null || glowMaterial == null)
        {
            ClearGlow();
            return;
        }

        // The glow check has no tolerance, unlike IsAtMaxHealth, so health must reach MaxHealth
        // exactly or exceed it.
        bool shouldGlow = health.CurrentHealth >= health.MaxHealth;
        if (!force && shouldGlow == _glowApplied)
        {
            return;
        }

        if (shouldGlow)
        {
            ApplyGlow();
        }
        else
        {
            ClearGlow();
        }
    }

    private void ApplyGlow()
    {
        Material instance = GetGlowMaterialInstance();
        if (instance == null)
        {
            return;
        }

        // The per-gauge copy is assigned to the Image, so setting _GlowStrength does not change
        // the shared glowMaterial asset.
        glowTargetImage.material = instance;
        instance.SetFloat("_GlowStrength", glowStrengthOn);
        _glowApplied = true;
    }

    private void ClearGlow()
    {
        // The original material is put back only if the glow was applied, which leaves a material
        // set elsewhere in place.
        if (_glowApplied && glowTargetImage != null)
        {
            glowTargetImage.material = _originalMaterial;
        }

        if (_glowMaterialInstance != null)
        {
            _glowMaterialInstance.SetFloat("_GlowStrength", glowStrengthOff);
        }

        _glowApplied = false;
    }

    private Material GetGlowMaterialInstance()
    {
        if (glowMaterial == null)
        {
            return null;
        }

        if (_glowMaterialInstance == null)
        {
            // Created lazily on the first glow, then reused and destroyed in OnDestroy.
            _glowMaterialInstance = new Material(glowMaterial);
        }

        return _glowMaterialInstance;
    }

    private void ResolveController()
    {
        if (_controller == null)
        {
            _controller = FindObjectOfType<S_Live2DController>();
        }
    }

    private void OnControllerModelLoaded(S_Live2DController loadedController)
    {
        if (loadedController != null)
        {
            _controller = loadedController;
        }

        // The old reference is cleared, so ResolveDragSource picks up the DragScreenToParam under
        // the newly loaded model.
        dragSource = null;
        ResolveDragSource();
    }
}
