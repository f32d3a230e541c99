/*
 * Adapts a transfer task into a grid row whose properties turn status, priority, sizes, progress,
 * speed, remaining time and start time into display strings on each read; only the sequence number
 * is fixed at construction.
 */
using System;
using Dalrarel.Tools;
using Dalrarel.iXare.Core.Tasks;

namespace Dalrarel.iXare.UI {
	[global::System.Reflection.Obfuscation(Exclude = true)]
	public class TaskRow
    {
		private Task task;
        internal TaskRow(int sequence, Task task)
        {
			this.Sequence = sequence;
			this.task = task;
        }

		internal Task GetTask() {
			return this.task;
		}
			   

		public int Sequence {
			get;
			private set;
		}

	    public string FileName {
			get { return task.FileName; }
		}

		public string Status {
			get {
				// A status outside the six listed values shows as an empty string.
				switch (task.Status) {
					case TaskStatus.Prepareing:
						return "准备";
					case TaskStatus.Transfering:
						return "传送";
					case TaskStatus.Paused:
						return "暂停";
					case TaskStatus.Stoped:
						return "已停止";
					case TaskStatus.Verifing:
						return "校验";
					case TaskStatus.Completed:
						return "已完成";
					default:
						return string.Empty;
				}
			}
		}

		public string Priviledge {
			get {
				// Normal and any value without its own case keep this default label.
				string ret = "普通";

				switch (task.Priviledge) {
					case TaskPriviledge.VeryHigh:
						ret = "极高";
						break;
					case TaskPriviledge.High:
						ret = "高";
						break;
					case TaskPriviledge.Low:
						ret = "低";
						break;
					case TaskPriviledge.VeryLow:
						ret = "极低";
						break;
				}
				return ret;
			}
		}

		public string Size {
			get { return MathFormat.Format(task.FileSize); }
		}


		public string Finished {
			get { return MathFormat.Format(task.Finished); }
		}

		public string Progress {
			// The 100.0 makes this a double division, e.g. 512 of 2048 bytes gives 25 before
			// formatting; a zero FileSize gives infinity or NaN rather than throwing.
			get { return MathFormat.Format(task.Finished * 100.0 / task.FileSize, 2, false) + '%'; }
		}

		public string Speed {
			get { return MathFormat.SmartFormat(Convert.ToInt64(task.Speed)); }
		}

		public string LeftTime {
			get {
				// Remaining time shows only while transferring; any other status leaves the cell
				// empty.
				if (task.Status != TaskStatus.Transfering)
					return string.Empty;

				TimeSpan l = task.LeftTime;
				// Estimates beyond 30 days show an infinity sign instead of a duration.
				if (l > new TimeSpan(30, 0, 0, 0))
					return "∞";

				return FlowAndTimeInfo.FormatTime(l, true);
			}
		}

		public string CreateTime {
			get { return MathFormat.FormatDate(task.StartTime.ToLocalTime()); }
		}

		public override string ToString() {
			return task.FileName;
		}
    }
}
