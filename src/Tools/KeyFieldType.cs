/*
 * Names the value types a key field can hold, string through binary.
 */
namespace Dalrarel.Tools {
	enum KeyFieldType {
		typeString,
		typeBool,
		typeDateTime,
		typeInteger,
		typeFloat,
		typeBinary
	}
}
