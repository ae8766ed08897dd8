/* Build: gcc -shared -fPIC -O2 -o libmsistandin.so msi.c $(pkg-config --cflags --libs libmsi-1.0)
 * Stand-in for Windows's msi.dll under Mono: the few Msi* functions that DTF calls to read a value from an .msi, handed on to libmsi (msitools). Not Windows Installer.
 * DTF (CharSet.Unicode) passes UTF-16 strings; MSIHANDLEs index a small table of libmsi GObjects. */
#include <libmsi.h>
#include <string.h>

typedef guint32 UINT;
enum { OK = 0, ERR_INVALID_HANDLE = 6, ERR_INVALID_PARAMETER = 87, ERR_OPEN_FAILED = 110,
       ERR_MORE_DATA = 234, ERR_NO_MORE_ITEMS = 259, ERR_BAD_QUERY_SYNTAX = 1615, ERR_FUNCTION_FAILED = 1627 };

/* LibmsiResultError (index) -> Windows error code */
static const UINT wincode[] = { 0, 5, 6, 8, 13, 14, 87, 110, 120, 234, 1168, 1246, 1608, 1615, 1616, 1627, 1628, 1629, 1804 };
static UINT fail(GError *err, UINT dflt)
{
    UINT r = dflt;
    if (err && err->domain == LIBMSI_RESULT_ERROR && err->code > 0 && err->code < (int)G_N_ELEMENTS(wincode))
        r = wincode[err->code];
    g_clear_error(&err);
    return r;
}

/* Handle table: MSIHANDLE n (1..MAXH) is slot n-1; 0 is "no handle". */
#define MAXH 4096
static gpointer handles[MAXH];
G_LOCK_DEFINE_STATIC(handles);

static UINT put(gpointer obj, UINT *ph)   /* takes ownership of obj */
{
    UINT h = 0;
    G_LOCK(handles);
    for (UINT i = 0; i < MAXH && !h; i++)
        if (!handles[i]) { handles[i] = obj; h = i + 1; }
    G_UNLOCK(handles);
    if (!h) g_object_unref(obj);
    *ph = h;
    return h ? OK : ERR_FUNCTION_FAILED;
}

static gpointer get(UINT h, GType type)   /* returns a new reference, or NULL */
{
    gpointer obj = NULL;
    G_LOCK(handles);
    if (h >= 1 && h <= MAXH && handles[h - 1] && G_TYPE_CHECK_INSTANCE_TYPE(handles[h - 1], type))
        obj = g_object_ref(handles[h - 1]);
    G_UNLOCK(handles);
    return obj;
}

UINT MsiCloseHandle(UINT h)
{
    gpointer obj = NULL;
    if (h == 0) return OK;
    G_LOCK(handles);
    if (h <= MAXH) { obj = handles[h - 1]; handles[h - 1] = NULL; }
    G_UNLOCK(handles);
    if (!obj) return ERR_INVALID_HANDLE;
    g_object_unref(obj);
    return OK;
}

/* Only MSIDBOPEN_READONLY (persist == 0) is supported. */
UINT MsiOpenDatabase(const gunichar2 *path, const gunichar2 *persist, UINT *phDatabase)
{
    if (!path || !phDatabase) return ERR_INVALID_PARAMETER;
    *phDatabase = 0;
    if (persist) return ERR_OPEN_FAILED;
    gchar *p = g_utf16_to_utf8(path, -1, NULL, NULL, NULL);
    if (!p) return ERR_INVALID_PARAMETER;
    for (gchar *c = p; *c; c++) if (*c == '\\') *c = '/';
    LibmsiDatabase *db = libmsi_database_new(p, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    g_free(p);
    return db ? put(db, phDatabase) : ERR_OPEN_FAILED;
}

UINT MsiDatabaseOpenView(UINT hDatabase, const gunichar2 *query, UINT *phView)
{
    if (!query || !phView) return ERR_INVALID_PARAMETER;
    *phView = 0;
    LibmsiDatabase *db = get(hDatabase, LIBMSI_TYPE_DATABASE);
    if (!db) return ERR_INVALID_HANDLE;
    gchar *q = g_utf16_to_utf8(query, -1, NULL, NULL, NULL);
    GError *err = NULL;
    LibmsiQuery *view = q ? libmsi_query_new(db, q, &err) : NULL;
    g_free(q);
    g_object_unref(db);
    return view ? put(view, phView) : fail(err, ERR_BAD_QUERY_SYNTAX);
}

UINT MsiViewExecute(UINT hView, UINT hRecord)
{
    LibmsiQuery *view = get(hView, LIBMSI_TYPE_QUERY);
    LibmsiRecord *rec = hRecord ? get(hRecord, LIBMSI_TYPE_RECORD) : NULL;
    UINT r = ERR_INVALID_HANDLE;
    GError *err = NULL;
    if (view && (rec || !hRecord))
        r = libmsi_query_execute(view, rec, &err) ? OK : fail(err, ERR_FUNCTION_FAILED);
    if (view) g_object_unref(view);
    if (rec) g_object_unref(rec);
    return r;
}

UINT MsiViewFetch(UINT hView, UINT *phRecord)
{
    if (!phRecord) return ERR_INVALID_PARAMETER;
    *phRecord = 0;
    LibmsiQuery *view = get(hView, LIBMSI_TYPE_QUERY);
    if (!view) return ERR_INVALID_HANDLE;
    GError *err = NULL;
    LibmsiRecord *rec = libmsi_query_fetch(view, &err);
    g_object_unref(view);
    return rec ? put(rec, phRecord) : fail(err, ERR_NO_MORE_ITEMS);
}

UINT MsiViewGetColumnInfo(UINT hView, int info, UINT *phRecord)
{
    if (!phRecord) return ERR_INVALID_PARAMETER;
    *phRecord = 0;
    LibmsiQuery *view = get(hView, LIBMSI_TYPE_QUERY);
    if (!view) return ERR_INVALID_HANDLE;
    GError *err = NULL;
    LibmsiRecord *rec = libmsi_query_get_column_info(view, info, &err);
    g_object_unref(view);
    return rec ? put(rec, phRecord) : fail(err, ERR_FUNCTION_FAILED);
}

UINT MsiRecordGetFieldCount(UINT hRecord)
{
    LibmsiRecord *rec = get(hRecord, LIBMSI_TYPE_RECORD);
    if (!rec) return (UINT)-1;
    UINT n = libmsi_record_get_field_count(rec);
    g_object_unref(rec);
    return n;
}

/* *pcch: in = buffer size in UTF-16 units incl. the terminator; out = string length without it.
 * Too small: ERROR_MORE_DATA (DTF then retries with length + 1). */
UINT MsiRecordGetString(UINT hRecord, UINT field, gunichar2 *buf, UINT *pcch)
{
    if (buf && !pcch) return ERR_INVALID_PARAMETER;
    LibmsiRecord *rec = get(hRecord, LIBMSI_TYPE_RECORD);
    if (!rec) return ERR_INVALID_HANDLE;
    gchar *s = libmsi_record_get_string(rec, field);
    g_object_unref(rec);
    glong len = 0;
    gunichar2 *w = g_utf8_to_utf16(s ? s : "", -1, NULL, &len, NULL);
    g_free(s);
    if (!w) return ERR_FUNCTION_FAILED;
    UINT r = OK;
    if (buf && *pcch > (UINT)len)
        memcpy(buf, w, (len + 1) * sizeof(gunichar2));
    else if (buf) {
        if (*pcch) buf[0] = 0;
        r = ERR_MORE_DATA;
    }
    if (pcch) *pcch = (UINT)len;
    g_free(w);
    return r;
}

UINT MsiGetLastErrorRecord(void) { return 0; }   /* no extended error records */

/* kernel32's FormatMessageW, which DTF calls (see the .dll.config) to word an InstallerException. */
UINT FormatMessageW(UINT flags, const void *src, UINT id, UINT lang, gunichar2 *buf, UINT size, void *args)
{
    static const struct { UINT id; const char *text; } msgs[] = {
        { 6, "The handle is invalid." }, { 87, "The parameter is incorrect." },
        { 110, "The system cannot open the device or file specified." },
        { 259, "No more data is available." }, { 1615, "SQL query syntax invalid or unsupported." },
        { 1627, "Function failed during execution." },
    };
    for (UINT i = 0; i < G_N_ELEMENTS(msgs); i++) {
        glong len = 0;
        gunichar2 *w;
        if (msgs[i].id != id || (flags & 0x100 /* ALLOCATE_BUFFER */) || !buf
            || !(w = g_utf8_to_utf16(msgs[i].text, -1, NULL, &len, NULL)))
            continue;
        if ((UINT)len < size) memcpy(buf, w, (len + 1) * sizeof(gunichar2));
        else len = 0;
        g_free(w);
        return (UINT)len;
    }
    return 0;
}
