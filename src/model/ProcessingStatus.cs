/*
 * Lists the states an image can be in while queued and compressed.
 */
namespace OBMENO.model
{
    /// <summary>
    /// 图片处理状态
    /// </summary>
    public enum ProcessingStatus
    {
        Waiting,
        Compressing,
        Completed,
        Failed,
        Retry
    }
}
