/*
 * Defines the transfer-task vocabulary: priority levels, piece states, lifecycle states,
 * change-event kinds and the observer interface that receives them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;

using Dalrarel.Tools;
using Dalrarel.iXare.Tools;
using Dalrarel.Tools.MagicUDP;

namespace Dalrarel.iXare.Core.Tasks {
	enum TaskPriviledge : int {
		VeryHigh = 100,
		High = 300,
		Normal = 500,
		Low = 700,
		VeryLow = 900
	}

	public enum PieceStatus : byte {
		/// <summary>
		/// Leading zeros are decimal in C#, so these values are 0, 10, 20 and 90.
		/// </summary>
		Empty = 000,
		Receiving = 010,
		Queue = 020,
		Ready = 090
	}

	enum TaskStatus {
		Prepareing,
		Transfering,
		Paused,
		Stoped,
		Verifing,
		Completed
	}

	// 用于指明下面的 TaskEvent 标志的具体含义
	enum TaskEvent {
		TasksLoaded,  // 任务集所含 Tasks 已经装载完毕。
		TaskAdded,    // 指明此次通知是由一个新任务的加入引发
		TaskStarted,	// 任务开始运行
		TaskPaused,		// 任务暂停运行
		TaskResumed,	// 任务恢复运行
		TaskCompleted,	// 任务已经完成
		TaskRemoved   // 任务已经被移除
	}

	interface ITaskObserver {
		void OnTaskStatusChanged(List<Task> allTasks, Task task, TaskEvent taskEvent);
	}	 
}
