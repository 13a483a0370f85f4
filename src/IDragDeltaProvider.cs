/// <summary>
/// ドラッグ累積量（ピクセル）を公開するコンポーネントの共通インターフェース。
/// DragScreenToParam が実装し、MyCubismLookDragDeltaReader が LookController の Target から読み取る。
/// </summary>
public interface IDragDeltaProvider
{
    float DragDeltaXPixels { get; }
    float DragDeltaYPixels { get; }
}
