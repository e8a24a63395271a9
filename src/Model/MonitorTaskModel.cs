/*
 * Per-device monitoring record: the running task with its cancellation source, a CZKEM object, and
 * the device's id, address, port and serial number.
 */
using System.Threading;
using System.Threading.Tasks;
using zkemkeeper;

namespace ZB_WorkAttendanceAPI.Model
{
    public class MonitorTaskModel
    {
        public Task task { get; set; }
        public CancellationTokenSource taskCancel { get; set; }
        public CZKEM CZKEM = null;

        public string DevId { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }
        public string SerialNumber { get; set; }

    }
}
