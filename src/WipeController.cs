/*
 * Animates a screen wipe with DOTween: PlayExpand grows a black circle from zero until it covers
 * the screen, and PlayShrink, called afterwards, waits and then shrinks it back to zero. Both
 * methods return their tween so callers can wait for it to finish. SetLogoSprite swaps or hides
 * the sprite of a logo renderer, found among the children if none is assigned.
 */
using UnityEngine;
using DG.Tweening;

public class WipeController : MonoBehaviour
{
    [InspectorName("黒い丸のRectTransform")] public RectTransform blackCircleRect;
    
    [InspectorName("縮小開始待機時間")] public float waitTime;
    
    [InspectorName("拡大時間")] public float expandDuration = 0.5f;
    [InspectorName("縮小時間")] public float shrinkDuration = 0.5f;

    [Header("ワイプ中に表示するロゴ")]
    [Tooltip("【未使用】Logo は SpriteRenderer のため RectTransform 型のこの欄には割り当てできない。下の logoRenderer を使う")]
    [InspectorName("ロゴのRectTransform(未使用)")] public RectTransform logoRect;

    [Tooltip("ワイプ中に表示する画像。未設定なら子階層の SpriteRenderer を自動検索")]
    [InspectorName("ロゴのSpriteRenderer")] [SerializeField]
    private SpriteRenderer logoRenderer;

    /// <summary>
    /// Written by PlayExpand and read by PlayShrink's fallback; starts at 1, so shrinking before
    /// any expand starts from scale 1.
    /// </summary>
    private float _lastScaleToCover = 1f;

    /// <summary>
    /// ワイプ中に表示するロゴを差し替える。null を渡すと非表示になる。
    /// </summary>
    public void SetLogoSprite(Sprite sprite)
    {
        ResolveLogoRenderer();
        if (logoRenderer == null)
        {
            Debug.LogWarning("WipeController: ロゴ用の SpriteRenderer が見つかりません。", this);
            return;
        }
        logoRenderer.sprite = sprite;
        // An empty sprite hides the renderer instead of showing a blank one.
        logoRenderer.enabled = sprite != null;
    }

    private void ResolveLogoRenderer()
    {
        if (logoRenderer == null)
        {
            // 子階層（非アクティブ含む）から SpriteRenderer を自動検索
            logoRenderer = GetComponentInChildren<SpriteRenderer>(true);
        }
    }

    /// <summary>
    /// 黒い丸を拡大して画面を覆い隠すアニメーション（暗転前）
    /// </summary>
    public Tweener PlayExpand()
    {
        if (blackCircleRect == null) { Debug.LogError("BlackCircle RectTransform is not set in Inspector!"); return null; }

        // ロゴを最前面に押し上げる
        if (logoRect != null) logoRect.SetAsLastSibling();
        if (logoRect != null) { logoRect.gameObject.SetActive(true); logoRect.localScale = Vector3.one; }

        // 最初は0から
        blackCircleRect.localScale = Vector3.zero;
        
        // 画面を確実に埋め尽くすのに必要なスケールを計算
        // 画面の対角線の長さを円のサイズ（直径）で割る
        // スケールを変更してもRectTransform.rectは変わらないため、1倍のサイズで計算する
        float screenDiagonal = Mathf.Sqrt(Screen.width * Screen.width + Screen.height * Screen.height);
        //黒丸の直径
        float baseCircleSize = Mathf.Max(blackCircleRect.rect.width, blackCircleRect.rect.height);
        
        // 念のため2倍にして、どんな角度でもしっかり覆う
        float scaleToCover = (screenDiagonal / baseCircleSize) * 2f;
        // For example, a 1920x1080 screen has a diagonal of about 2203, and a 100-unit circle
        // gives 2203 / 100 * 2 ≈ 44.1.
        _lastScaleToCover = scaleToCover;

        return blackCircleRect.DOScale(Vector3.one * scaleToCover, expandDuration).SetEase(Ease.OutQuad);
    }

    /// <summary>
    /// 画面を覆い隠した状態から、黒い丸を縮小して消す（シーン読み込み完了後に呼び出す）
    /// </summary>
    /// <param name="additionalDelay">waitTime に加算する追加の待機秒。</param>
    public Tween PlayShrink(float additionalDelay = 0f)
    {
        if (blackCircleRect == null) { Debug.LogError("BlackCircle RectTransform is not set in Inspector!"); return null; }
        
        // 万が一scaleが0になってしまっていた場合のフォールバック
        if (blackCircleRect.localScale == Vector3.zero)
        {
            // Without this, shrinking from zero to zero would show no wipe at all.
            blackCircleRect.localScale = Vector3.one * _lastScaleToCover; 
        }

        // waitTime + 追加待機、を一発の待機に合算する
        float totalWait = waitTime + Mathf.Max(0f, additionalDelay);

        Sequence shrinkSequence = DOTween.Sequence();
        // A total of zero or less adds no interval, so the shrink starts at once.
        if (totalWait > 0f)
            shrinkSequence.AppendInterval(totalWait);

        shrinkSequence.Append(
            blackCircleRect.DOScale(Vector3.zero, shrinkDuration).SetEase(Ease.InQuad)
        );

        // Runs only after the shrink finishes, so the logo stays visible for the whole wipe.
        if (logoRect != null)
            shrinkSequence.AppendCallback(() => logoRect.gameObject.SetActive(false));

        return shrinkSequence; // 呼び出し側で完了待ちできるように返す
    }
}
