/*
 * Lists port-mapping protocols: TCP, UDP, or an unknown value.
 */
namespace Dalrarel.Tools {
	enum UpnpMappingProtocol {
		TCP,
		UDP,
		Unknow
	}
}
