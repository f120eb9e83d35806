/*
 * Stand-in for ole32's CoCreateInstance on systems other than Windows (mapped by <dllmap> in
 * App.config). It knows one class, the stand-in RTD add-in in filertd.c, and answers
 * REGDB_E_CLASSNOTREG for any other, as for a class that nothing registered.
 */
#include <string.h>
#include "ole.h"

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **object)
{
    if (!object) return E_POINTER;
    *object = NULL;
    return memcmp(clsid, &FileRtdClass, sizeof(GUID)) ? REGDB_E_CLASSNOTREG : FileRtdCreate(iid, object);
}
