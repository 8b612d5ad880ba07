namespace print_helper;

/// <summary>
/// One printed document as the omit (漏单) and problem records keep it. Strings default to ""
/// because SQLite refuses null parameters.
/// </summary>
public class TaskDocument
{
    public string printer { get; set; } = "";
    public string platform { get; set; } = "";
    public string taskId { get; set; } = "";
    public string documentId { get; set; } = "";
    public string waybillNo { get; set; } = "";
    public string orderNo { get; set; } = "";
    public string printData { get; set; } = "";
    public string printTime { get; set; } = "";
    public string status { get; set; } = "";
    public string errorMsg { get; set; } = "";
    public string source { get; set; } = "";
}
