// Stand-in for the stock client's FrmDialogBase, the base of its dialogs: a plain Form.
using System.Windows.Forms;

namespace BRITEZA.DBY.Controls
{
    /// <summary>
    /// 对话框基类（宿主程序的替身）
    /// </summary>
    public class FrmDialogBase : Form
    {
        /// <summary>
        /// 是否显示标志
        /// </summary>
        public bool DisplayLogo { get; set; }
    }
}
