/*
 * Enumerates log severities and the program modules that log entries name.
 */
using Dalrarel.Tools;

namespace Dalrarel.iXare.Tools {
    enum LogType {
		Debug,
		Hint,
		Warn,
		Error,
        Fatal
	}

	enum Module {
		System = 0,
		Communication = 1,
		ActivePeer = 2,
		SharePublish = 3,
		TransferTasks = 4,
		UI = 5
	}
 
}
