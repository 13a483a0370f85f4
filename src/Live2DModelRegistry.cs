/*
 * Stores per-model configuration for Live2D characters in a ScriptableObject asset. Each model has
 * one Entry holding its prefab and its settings for blinking, lip sync, the animator, clickable
 * art meshes, drag behaviour, sounds, placement and image variants. Lookups by id use a dictionary
 * that is built from the models list on the first query and keyed without regard to case. Static
 * helpers load a default asset from Resources once and forward to the instance methods, and model
 * switching is passed to S_Live2DController by id. The nested classes are serialized data only and
 * have no behaviour of their own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// モデル名とプレハブの対応を管理するマスターデータ（ScriptableObject）です。
/// Resources/Live2DModelRegistry に配置して使用します。
/// プレハブ更新時は、このアセット上の参照を差し替えるだけで反映されます。
/// </summary>
/// <remarks>
/// 作成: Assets > Create > Live2D > Live2D Model Registry
/// </remarks>
[CreateAssetMenu(menuName = "Live2D/Live2D Model Registry", fileName = "Live2DModelRegistry")]
public class Live2DModelRegistry : ScriptableObject
{
    /// <summary>
    /// 名前とプレハブの対応を含むエントリ。
    /// モデル1体分の設定がデータとして格納されます。
    /// </summary>
    [Serializable]
    public class Entry
    {
        [Tooltip("ONのモデルだけが体験版ビルドに含まれる。OFFのモデルはデータごとビルドから除外される")]
        public bool IncludeInTrial;

        /// <summary>
        /// Ids are matched without regard to case. An entry with an empty Id or no Prefab is left
        /// out of the lookup dictionary, so none of its settings can be reached by id.
        /// </summary>
        public string Id;
        public GameObject Prefab;

        [Header("自動まばたき設定")]
        [SerializeField] public bool AutoEyeBlinkEnabled = false;
        /// <summary>
        /// Range attributes limit only inspector editing; values assigned from code are not clamped
        /// here.
        /// </summary>
        [Range(1, 10)]
        [SerializeField] public float AutoEyeBlinkMean = 2.5f;
        [Range(0.5f, 5f)]
        [SerializeField] public float AutoEyeBlinkMaximumDeviation = 2.0f;
        [Range(1, 20)]
        [SerializeField] public float AutoEyeBlinkTimescale = 10;

        [Header("ワイプ演出設定")]
        [Tooltip("このモデルへ切り替えるワイプ中に表示する画像。未設定ならワイプ中は何も表示しない")]
        [SerializeField] public Sprite WipeLogoSprite;

        [Header("リップシンク設定")]
        [Tooltip("ONのとき、モデル生成時に CubismAudioMouthInput を自動付与し、音声に口を同期させる")]
        [SerializeField] public bool LipSyncEnabled = true;
        [Tooltip("口の開き具合。音量(AudioSourceのVolume)が小さいほど大きな値が必要")]
        [Range(1f, 10f)]
        [SerializeField] public float LipSyncGain = 1f;
        [Tooltip("口の動きの滑らかさ。0で即座に追従、1で最も緩やか")]
        [Range(0f, 1f)]
        [SerializeField] public float LipSyncSmoothing = 0f;

        [Header("Animator設定")]
        [Tooltip("モデル生成後に Animator に割り当てる Controller")]
        public RuntimeAnimatorController AnimatorController;

        /// <summary>
        /// TargetNames, TargetNameMemos and DragHealthFlags are parallel arrays matched by index,
        /// but nothing here forces them to have the same length. GetTargetNameMemo returns an empty
        /// string when a memo is missing.
        /// </summary>
        [Header("クリック箇所設定")]
        [Tooltip("Drawables 配下の Parts 名リスト")]
        [SerializeField] public string[] TargetNames;
        [Tooltip("アートメッシュIDごとのメモ（TargetNamesと同じ順序）。各種プルダウンに「ID（メモ）」として表示される")]
        [SerializeField] public string[] TargetNameMemos;
        /// <summary>
        /// Because the field is NonSerialized, it is not saved with the asset and has to be filled
        /// in at runtime.
        /// </summary>
        [NonSerialized]
        [Tooltip("Drawables 配下の CubismDrawable 参照（ランタイム割当専用、インスペクタ表示はされません）")]
        public Live2D.Cubism.Core.CubismDrawable[] TargetDrawables;
        [Tooltip("ゲージ増加対象フラグ（TargetNamesと同じ順序）")]
        [SerializeField] public bool[] DragHealthFlags;

        [Header("ドラッグパラメータ設定")]
        [Tooltip("Drawable名と連動させる CubismParameter.Id の対応表")]
        [SerializeField] public LookParamGroup[] LookParamGroups;

        [Header("ドラッグ中パラメータ上書き")]
        [Tooltip("指定アートメッシュをドラッグしている間、パラメータを指定値へ上書きする。ドラッグの方向や距離には依存しない")]
        [SerializeField] public DragParameterOverrideGroup[] DragParameterOverrideGroups;
        [Tooltip("上書きの効き始めと戻りにかける時間(秒)。全パラメータ共通")]
        [Range(0f, 1f)]
        [SerializeField] public float DragParameterOverrideSmoothTime = 0.1f;

        [Header("ドラッグ音声設定")]
        [Tooltip("Drawable名と連動させるドラッグ時の音声リスト")]
        [SerializeField] public DragSoundGroup[] DragSoundGroups;

        [Header("モーションイベント音声設定")]
        [Tooltip("Cubism のユーザーデータ（モーションイベント）の発火に合わせて鳴らす音声の一覧")]
        [SerializeField] public MotionEventSound[] MotionEventSounds;

        /// <summary>
        /// These are the default local placement values for a new entry; LocalScale is a single
        /// uniform factor.
        /// </summary>
        [Header("モデル配置設定")]
        public Vector3 LocalPosition = new Vector3(0, -2, 0);
        public float LocalScale = 1;

        [Header("差分設定")]
        [Tooltip("差分画像として生成するUIプレハブ（RawImageを含む）")]
        public GameObject DiffImagePrefab;
        [Tooltip("ゲーム画面表示用の差分画像一覧（スクリプトから Label で参照可能）")]
        [SerializeField] public DiffSetting[] DiffSettings;
    }

    [Serializable]
    public class LookParamGroup
    {
        public string drawableName;

        [Tooltip("ホバー処理をアタッチできたオブジェクト参照（自動設定・編集不可）")]
        public GameObject HoverAttachedObject;

        [Tooltip("ドラッグ時に有効化するFactor倍率（0〜1）。Factor復帰値は キャッシュ値×倍率")]
        [SerializeField] public float[] parameterFactorMultipliers;

        public string[] parameterIds;
        public Live2D.Cubism.Framework.LookAt.CubismLookAxis[] parameterAxes;

        [Tooltip("ホバー表示に使うメッセージプレハブ（[Enter Transitions]/[Exit Transitions]/Text を内包）")]
        public GameObject HoverMessagePrefab;
    }

    /// <summary>
    /// アートメッシュごとのパラメータ上書き設定
    /// </summary>
    [Serializable]
    public class DragParameterOverrideGroup
    {
        [Tooltip("ドラッグ判定するアートメッシュID（クリック箇所設定のTargetNamesから選択）")]
        public string drawableName;
        [Tooltip("上書きするパラメータと値の一覧")]
        public ParameterOverrideSetting[] overrides;
    }

    [Serializable]
    public class ParameterOverrideSetting
    {
        public string parameterId;
        public float value;
        /// <summary>
        /// blendMode defaults to Override, so only entries that should add to the animated value
        /// need it changed.
        /// </summary>
        [Tooltip("上書き=指定値で塗り替える / 加算=元の値に足す（まばたき等のアニメを残せる）")]
        public Live2D.Cubism.Framework.CubismParameterBlendMode blendMode = Live2D.Cubism.Framework.CubismParameterBlendMode.Override;
    }

    [Serializable]
    public class MotionEventSound
    {
        [Tooltip("Cubism Editor で設定したユーザーデータの文字列。ここに入力した値と一致したときに再生する")]
        public string eventValue;
        [Tooltip("イベント発火から再生までの待ち時間(秒)。0 で即座に再生する")]
        [Range(0f, 10f)]
        public float delaySeconds = 0f;
        [Tooltip("用途ごとに分けた音声グループ。同じイベント内のグループはすべて同時に再生される")]
        public MotionEventSoundGroup[] groups;
    }

    [Serializable]
    public class MotionEventSoundGroup
    {
        [Tooltip("グループの用途がわかる名前（例: 人物用 / 効果音用）。再生には影響しない")]
        public string groupName;
        [Tooltip("このグループの音声。複数登録した場合は1本をランダムで再生する（前回と違うものが選ばれる）")]
        public AudioClip[] clips;
        [Tooltip("ONのとき口が動く（リップシンク対象）。人物の声はON、効果音はOFFにする")]
        public bool lipSync = true;
    }

    [Serializable]
    public class DragSoundGroup
    {
        public string drawableName;
        [Tooltip("人物用の音声。この中からランダムで1本再生される。リップシンクの対象はこちらのみ")]
        public AudioClip[] dragClips;
        [Tooltip("効果音用の音声。この中からランダムで1本、人物用と同時に再生される。リップシンクには影響しない")]
        public AudioClip[] seClips;
    }

    [Serializable]
    public class DiffSetting
    {
        /// <summary>
        /// TryGetDiffSetting compares labels with ordinary case-sensitive string equality and
        /// returns the first match, so any later entry with the same label is never returned.
        /// </summary>
        [Tooltip("差分画像の識別名（スクリプトから参照するキー）")]
        public string Label;
        [Tooltip("ゲーム画面に表示する差分画像")]
        public Sprite Sprite;
        [Tooltip("ボタン押下時に有効化する Animator レイヤー名")]
        public string AnimatorLayerName;
    }

    /// <summary>
    /// Order in this list matters only for duplicates: when two entries share an id ignoring case,
    /// the later entry replaces the earlier one in the lookup map.
    /// </summary>
    [Header("名前とプレハブの対応表")]
    public List<Entry> models = new List<Entry>();

    private const string DefaultResourcePath = "Live2DModelRegistry";
    /// <summary>
    /// This static cache is shared by every caller, and only a successful load is kept in it.
    /// </summary>
    private static Live2DModelRegistry _default;
    /// <summary>
    /// The map is built once per instance and is not rebuilt afterwards, so entries added to or
    /// changed in models after the first lookup are not seen by these lookups.
    /// </summary>
    private Dictionary<string, Entry> _map;

    public static string GetTargetNameMemo(Entry entry, int index)
    {
        // This returns an empty string rather than null for a null entry, a missing memo array, an
        // index out of range or a null memo.
        if (entry == null || entry.TargetNameMemos == null || index < 0 || index >= entry.TargetNameMemos.Length) return string.Empty;
        return entry.TargetNameMemos[index] ?? string.Empty;
    }

    /// <summary>
    /// 既定アセットを Resources/Live2DModelRegistry から読み込みます。
    /// 参照は初回読み込み時にキャッシュされます。
    /// </summary>
    public static Live2DModelRegistry LoadDefault()
    {
        // If the asset is not found, the load returns null, nothing is cached, and the next call
        // tries again.
        if (_default == null)
        {
            _default = Resources.Load<Live2DModelRegistry>(DefaultResourcePath);
        }
        return _default;
    }

    /// <summary>
    /// インスタンス経由で、ID に対応するプレハブを取得します。
    /// マップが未構築の場合は内部で構築されます。
    /// </summary>
    public GameObject GetPrefab(string id)
    {
        // A null or empty id returns null without building the map.
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }
        if (_map == null)
        {
            BuildMap();
        }

        Entry entry;
        if (_map.TryGetValue(id, out entry))
        {
            return entry.Prefab;
        }
        return null;
    }

    /// <summary>
    /// 既定アセット経由で、ID に対応するプレハブを静的に取得します。
    /// </summary>
    public static GameObject GetPrefabStatic(string id)
    {
        Live2DModelRegistry registry = LoadDefault();
        if (registry == null)
        {
            Debug.LogError("Live2DModelRegistry が見つかりません。Resources/Live2DModelRegistry を確認してください。");
            return null;
        }

        return registry.GetPrefab(id);
    }

    /// <summary>
    /// 現在のコントローラに対して、登録済み ID でモデル切り替えを行います。
    /// </summary>
    public bool LoadIntoController(S_Live2DController controller, string id)
    {
        // True only means the controller was called. The id is not checked against this registry,
        // so an unknown id still returns true.
        if (controller == null)
        {
            Debug.LogError("Controller is null.");
            return false;
        }

        controller.LoadModelById(id);
        return true;
    }

    /// <summary>
    /// 既定アセット経由で静的に、現在のコントローラ上のモデルを差し替えます。
    /// </summary>
    public static bool LoadIntoControllerStatic(S_Live2DController controller, string id)
    {
        // This fails with false and an error log only when the default asset is missing; otherwise
        // the result comes from the instance method.
        Live2DModelRegistry registry = LoadDefault();
        if (registry == null)
        {
            Debug.LogError("Live2DModelRegistry が見つかりません。Resources/Live2DModelRegistry を確認してください。");
            return false;
        }

        return registry.LoadIntoController(controller, id);
    }

    /// <summary>
    /// ID に紐づく Entry を取得します。
    /// </summary>
    public bool TryGetEntry(string id, out Entry entry)
    {
        // The entry is set to null on every failure path, including an unknown id.
        entry = null;
        if (string.IsNullOrEmpty(id))
        {
            return false;
        }
        if (_map == null)
        {
            BuildMap();
        }

        return _map.TryGetValue(id, out entry);
    }

    /// <summary>
    /// ID に紐づく中心パスを取得します。常に null を返します。
    /// </summary>
    public string GetCenterPath(string id)
    {
        return null;
    }

    /// <summary>
    /// モデルIDとラベルから差分設定を取得します。
    /// </summary>
    public bool TryGetDiffSetting(string modelId, string label, out DiffSetting diffSetting)
    {
        // This fails when the model id is unknown, which includes entries without a Prefab, or
        // when the entry has no DiffSettings. Null items in the array are skipped.
        diffSetting = null;
        Entry entry;
        if (!TryGetEntry(modelId, out entry))
        {
            return false;
        }
        if (entry.DiffSettings == null)
        {
            return false;
        }
        foreach (var item in entry.DiffSettings)
        {
            if (item == null) continue;
            if (item.Label == label)
            {
                diffSetting = item;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// models リストから、大文字小文字を区別しない ID 辞書を構築します。
    /// </summary>
    private void BuildMap()
    {
        // With OrdinalIgnoreCase, ids such as "ModelA" and "modela" share one key.
        _map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in models)
        {
            if (m == null || string.IsNullOrEmpty(m.Id) || m.Prefab == null)
            {
                continue;
            }

            // Assigning through the indexer means a later duplicate id overwrites an earlier one
            // instead of throwing.
            _map[m.Id] = m;
        }
    }
}
