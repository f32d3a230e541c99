/*
 * Lists the symmetric cipher choices RC2, DES, TripleDES and AES.
 */
namespace Dalrarel.Tools {
	enum CrypteAlgorithm {
		RC2,
		DES,
		TripleDES,
		AES
	}

}
