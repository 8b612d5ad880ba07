namespace print_helper.Bean;

/// <summary>
/// What a recording is for: an order's packing video, a local test save, the settings preview or
/// the floating ball's preview. VedioDevice keeps one recording per type.
/// </summary>
public enum RecordType
{
    Record,
    LocalSave,
    Preview,
    FloatBallPreview
}
