/*
 * Pairs a CAN adapter object with a display string, both kept in plain backing fields with no
 * change notification.
 */
using SOLMEDEX.Interfaces;

namespace FenleZa.Core.Models
{
    public class AdapterModel
    {
        public ICANAdapter Adapter { get => _adapter; set => _adapter = value; }
        public string AdapterText { get => _adapterText; set => _adapterText = value; }

        private ICANAdapter _adapter;
        private string _adapterText;
    }
}
