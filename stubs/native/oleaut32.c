/*
 * Stand-in for the oleaut32 functions that Mono's COM marshaling calls under MONO_COM=MS on systems
 * other than Windows, serving BSTRs and SAFEARRAYs of VARIANTs only; the RTD add-in's stand-in builds
 * its answers with them too. The build makes it liboleaut32.so beside the executable, under that
 * name, and ole32's stand-in links to it, so that it is loaded with ole32 and Mono finds it loaded.
 * A BSTR is its length followed by its text; a SAFEARRAY is its bounds and its VARIANTs, the last
 * index running fastest, the first dimension being bounds[0] and indices[0].
 */
#include <stdlib.h>
#include <string.h>
#include "ole.h"

struct SAFEARRAY { unsigned dims; VARIANT *data; SAFEARRAYBOUND bounds[]; };

BSTR SysAllocStringLen(const wchar_t *text, unsigned length)
{
    uint32_t *block = malloc(sizeof(uint32_t) + (length + 1) * sizeof(wchar_t));
    if (!block) return NULL;
    *block = length;
    BSTR result = (BSTR)(block + 1);
    if (text) memcpy(result, text, length * sizeof(wchar_t)); else memset(result, 0, length * sizeof(wchar_t));
    result[length] = 0;
    return result;
}

unsigned SysStringLen(BSTR text) { return text ? ((uint32_t *)text)[-1] : 0; }
void SysFreeString(BSTR text) { if (text) free((uint32_t *)text - 1); }

static void Clear(VARIANT *value)
{
    if (value->vt == VT_BSTR) SysFreeString(value->bstrVal);
    memset(value, 0, sizeof *value);
}

static size_t Count(const SAFEARRAY *array)
{
    size_t count = 1;
    for (unsigned i = 0; i < array->dims; i++) count *= array->bounds[i].cElements;
    return count;
}

SAFEARRAY *SafeArrayCreate(uint16_t vt, unsigned dims, const SAFEARRAYBOUND *bounds)
{
    if (vt != VT_VARIANT || dims == 0) return NULL;
    SAFEARRAY *array = malloc(sizeof(SAFEARRAY) + dims * sizeof(SAFEARRAYBOUND));
    if (!array) return NULL;
    array->dims = dims;
    memcpy(array->bounds, bounds, dims * sizeof(SAFEARRAYBOUND));
    size_t count = Count(array);
    if (!(array->data = calloc(count ? count : 1, sizeof(VARIANT)))) { free(array); return NULL; }
    return array;
}

HRESULT SafeArrayDestroy(SAFEARRAY *array)
{
    if (!array) return S_OK;
    for (size_t i = 0, count = Count(array); i < count; i++) Clear(&array->data[i]);
    free(array->data);
    free(array);
    return S_OK;
}

unsigned SafeArrayGetDim(SAFEARRAY *array) { return array ? array->dims : 0; }

HRESULT SafeArrayGetLBound(SAFEARRAY *array, unsigned dim, long *bound)
{
    if (!array || dim < 1 || dim > array->dims) return DISP_E_BADINDEX;
    *bound = array->bounds[dim - 1].lLbound;
    return S_OK;
}

HRESULT SafeArrayGetUBound(SAFEARRAY *array, unsigned dim, long *bound)
{
    if (!array || dim < 1 || dim > array->dims) return DISP_E_BADINDEX;
    *bound = (long)array->bounds[dim - 1].lLbound + array->bounds[dim - 1].cElements - 1;
    return S_OK;
}

HRESULT SafeArrayPtrOfIndex(SAFEARRAY *array, const int32_t *indices, void **element)
{
    if (!array || !indices) return E_INVALIDARG;
    size_t at = 0;
    for (unsigned i = 0; i < array->dims; i++)
    {
        long offset = (long)indices[i] - array->bounds[i].lLbound;
        if (offset < 0 || offset >= (long)array->bounds[i].cElements) return DISP_E_BADINDEX;
        at = at * array->bounds[i].cElements + offset;
    }
    *element = &array->data[at];
    return S_OK;
}

/** Copies the VARIANT deeply: the caller keeps and frees its own. */
HRESULT SafeArrayPutElement(SAFEARRAY *array, const int32_t *indices, const void *value)
{
    VARIANT *element;
    HRESULT result = SafeArrayPtrOfIndex(array, indices, (void **)&element);
    if (result < 0) return result;
    Clear(element);
    *element = *(const VARIANT *)value;
    if (element->vt == VT_BSTR && element->bstrVal &&
        !(element->bstrVal = SysAllocStringLen(element->bstrVal, SysStringLen(element->bstrVal)))) { element->vt = VT_EMPTY; return E_OUTOFMEMORY; }
    return S_OK;
}
