using System.Windows.Controls;

namespace OBMENO.CustomControl
{
    /// <summary>
    /// 输入框
    /// </summary>
    public class InputTextBox : TextBox
    {
    }
}
