/*
 * The COM types shared by the stand-ins for ole32 (ole32.c), oleaut32 (oleaut32.c) and the RTD
 * add-in (filertd.c), as Mono passes them under MONO_COM=MS: C calling convention, a BSTR of
 * wchar_t (32 bits here), a VARIANT of 24 bytes with its value at 8. A SAFEARRAY is oleaut32's own.
 */
#include <stdint.h>
#include <wchar.h>

typedef int32_t HRESULT;
typedef wchar_t *BSTR;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint16_t vt, reserved[3]; union { int32_t lVal; int32_t scode; double dblVal; BSTR bstrVal; void *record[2]; }; } VARIANT;
typedef struct { uint32_t cElements; int32_t lLbound; } SAFEARRAYBOUND;
typedef struct SAFEARRAY SAFEARRAY;

enum { VT_EMPTY = 0, VT_I4 = 3, VT_R8 = 5, VT_BSTR = 8, VT_ERROR = 10, VT_VARIANT = 12 };
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define DISP_E_BADINDEX ((HRESULT)0x8002000B)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

BSTR SysAllocStringLen(const wchar_t *text, unsigned length);
unsigned SysStringLen(BSTR text);
void SysFreeString(BSTR text);
SAFEARRAY *SafeArrayCreate(uint16_t vt, unsigned dims, const SAFEARRAYBOUND *bounds);
HRESULT SafeArrayDestroy(SAFEARRAY *array);
unsigned SafeArrayGetDim(SAFEARRAY *array);
HRESULT SafeArrayGetLBound(SAFEARRAY *array, unsigned dim, long *bound);
HRESULT SafeArrayGetUBound(SAFEARRAY *array, unsigned dim, long *bound);
HRESULT SafeArrayPtrOfIndex(SAFEARRAY *array, const int32_t *indices, void **element);
HRESULT SafeArrayPutElement(SAFEARRAY *array, const int32_t *indices, const void *value);

extern const GUID FileRtdClass;
HRESULT FileRtdCreate(const GUID *iid, void **object);
