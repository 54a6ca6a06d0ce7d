using NorneVik.Core;

namespace NorneVik.Ui
{
    /// <summary>
    /// 悬浮条应用映射一条。
    /// </summary>
    /// <param name="Exe">进程名（不含扩展名）。</param>
    /// <param name="Name">显示名。</param>
    /// <param name="Category">分类。</param>
    public sealed record FloatBarApp(string Exe, string Name, StyleCategory Category);
}
