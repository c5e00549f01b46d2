namespace OBMENO.model
{
    /// <summary>
    /// 左侧导航菜单项
    /// </summary>
    public class Table
    {
        public string Name { get; set; } = string.Empty;
        // 图标路径（相对 URI）
        public string Icon { get; set; } = string.Empty;
    }
}
