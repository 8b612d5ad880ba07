/*
 * Waits in the background for a time limit, then stops a VedioDevice recording unless canceled
 * first. Start returns at once; its task checks Cancel every Frequency ms and, if Cancel is never
 * set, calls StopRecord with a throwaway response dictionary.
 */
using print_helper.util;
using System.Threading;

namespace print_helper
{
    public sealed class CancelableTask
    {
        /// <summary>
        /// 是否取消
        /// </summary>
        public bool Cancel { get; set; }

        /// <summary>
        /// 延时执行毫秒
        /// </summary>
        public int Frequency { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public CancelableTask()
        {
            this.Cancel = false;
            this.Frequency = 200;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="Cancel"></param>
        public CancelableTask(bool Cancel)
        {
            this.Cancel = Cancel;
            this.Frequency = 200;
        }


        /// <summary>
        /// 开始执行
        /// </summary>
        public void Start(VedioDevice vedioRecord, RecordType recordType, int maxRecordLimit)
        {
            Task.Run(() =>
            {
                int time = 0;
                // Elapsed time is the sum of the sleeps: with the 200 ms default, a 1,800,000 ms
                // limit takes 9,000 passes, and a cancel takes effect within one pass.
                while (time < maxRecordLimit)
                {
                    if (this.Cancel)
                    {
                        return;
                    }
                    time += this.Frequency;
                    Thread.Sleep(this.Frequency);
                }
                Dictionary<string, object> resp = new Dictionary<string, object>();
                vedioRecord.StopRecord(recordType, ref resp);
            });
        }
    }
}
