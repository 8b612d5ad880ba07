namespace print_helper.page.Pojo
{
    public class TaskProblemVo
    {
        public string printer { get; set; } = "";

        public string platform { get; set; } = "";

        /// <summary>
        /// 今日、昨日
        /// </summary>
        public string date { get; set; } = "今日";

        /// <summary>
        /// 来源 终端、云打印、参数
        /// </summary>
        public string source { get; set; } = "";

        /// <summary>
        /// 搜索运单号
        /// </summary>
        public string searchNo { get; set; } = "";
        /// <summary>
        /// 任务状态
        /// </summary>
        public string status { get; set; } = "";

        /// <summary>
        /// 失败原因
        /// </summary>
        public string errormsg { get; set; } = "";
    }
}
