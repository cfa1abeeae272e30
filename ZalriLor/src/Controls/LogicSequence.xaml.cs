using System.Linq;
using System.Windows.Controls;
using ZalriLor.Models;

namespace ZalriLor.Controls
{
    /// <summary>
    /// The row that shows and edits the LogicLine of Global.ActiveIOController with that UniqueIndex.
    /// </summary>
    public partial class LogicSequence : UserControl
    {
        public LogicSequence(int uniqueid)
        {
            InitializeComponent();
            DataContext = Global.ActiveIOController.Logic.First(l => l.UniqueIndex == uniqueid);
        }
    }
}
