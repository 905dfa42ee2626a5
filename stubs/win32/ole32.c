/* Stand-in for Windows' ole32.dll (not the real one): a process-wide table of registered COM class objects. */
#include <pthread.h>
#include <stdint.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct IUnknown IUnknown;
typedef struct
{
    HRESULT (*QueryInterface)(IUnknown *self, const GUID *riid, void **ppv);
    uint32_t (*AddRef)(IUnknown *self);
    uint32_t (*Release)(IUnknown *self);
} IUnknownVtbl;
struct IUnknown { const IUnknownVtbl *lpVtbl; };

#define REGCLS_SUSPENDED 4
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define CO_E_OBJNOTREG ((HRESULT)0x800401FB)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define MAX_CLASSES 64

static struct { GUID clsid; IUnknown *obj; uint32_t ctx; int suspended; } classes[MAX_CLASSES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

HRESULT CoRegisterClassObject(const GUID *clsid, IUnknown *obj, uint32_t ctx, uint32_t flags, uint32_t *cookie)
{
    if (!clsid || !obj || !cookie)
        return E_INVALIDARG;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_CLASSES; i++)
    {
        if (!classes[i].obj)
        {
            obj->lpVtbl->AddRef(obj);
            classes[i].clsid = *clsid;
            classes[i].obj = obj;
            classes[i].ctx = ctx;
            classes[i].suspended = (flags & REGCLS_SUSPENDED) != 0;
            *cookie = (uint32_t)i + 1;
            pthread_mutex_unlock(&lock);
            return 0;
        }
    }
    pthread_mutex_unlock(&lock);
    *cookie = 0;
    return E_OUTOFMEMORY;
}

HRESULT CoResumeClassObjects(void)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_CLASSES; i++)
        classes[i].suspended = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

HRESULT CoRevokeClassObject(uint32_t cookie)
{
    IUnknown *obj = NULL;
    pthread_mutex_lock(&lock);
    if (cookie >= 1 && cookie <= MAX_CLASSES)
    {
        obj = classes[cookie - 1].obj;
        classes[cookie - 1].obj = NULL;
    }
    pthread_mutex_unlock(&lock);
    if (!obj)
        return CO_E_OBJNOTREG;
    obj->lpVtbl->Release(obj);
    return 0;
}

HRESULT CoGetClassObject(const GUID *clsid, uint32_t ctx, void *serverInfo, const GUID *riid, void **ppv)
{
    IUnknown *obj = NULL;
    if (!clsid || !riid || !ppv)
        return E_INVALIDARG;
    *ppv = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_CLASSES && !obj; i++)
    {
        if (classes[i].obj && !classes[i].suspended && (classes[i].ctx & ctx) && !memcmp(&classes[i].clsid, clsid, sizeof(GUID)))
        {
            obj = classes[i].obj;
            obj->lpVtbl->AddRef(obj);
        }
    }
    pthread_mutex_unlock(&lock);
    if (!obj)
        return REGDB_E_CLASSNOTREG;
    HRESULT hr = obj->lpVtbl->QueryInterface(obj, riid, ppv);
    obj->lpVtbl->Release(obj);
    return hr;
}
