using ExcelDna.Integration;

namespace FenvoNo
{
    /// <summary>
    /// 把操作排进 Excel 主线程的宏队列；Headless（自动化测试）时直接忽略。
    /// </summary>
    internal static class Xl
    {
        /// <summary>自动化测试环境下为 true，此时不向 Excel 排任何操作。</summary>
        public static bool Headless;

        public static void Queue(ExcelAction action)
        {
            // In headless mode the action is dropped and never runs.
            if (Headless) return;
            ExcelAsyncUtil.QueueAsMacro(action);
        }
    }
}
