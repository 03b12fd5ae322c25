/*
 * Stand-in for Windows Installer's msi.dll (built as libmsistub.so), for the functions the suite
 * calls through 020's MSIAPI and through DTF (Microsoft.Deployment.WindowsInstaller).
 * The database work is handed on to Debian's libmsi; handles are small integers mapped to libmsi
 * objects. Strings cross as UTF-16; the entries ending in "_u8" take the UTF-8 strings and
 * pointer-sized out handles of 020's declarations (Mono marshals LPTStr as UTF-8), and 020's
 * VALVINEX.Common.MsiDllWrapper.dll.config maps those imports to them.
 * What neither libmsi nor a small piece here can do answers with msi.dll's failure code.
 */
#include <libmsi.h>
#include <glib.h>
#include <stdint.h>
#include <string.h>
#include <stdio.h>
#include <fcntl.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t UINT;
typedef uint32_t MSIHANDLE;

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_BAD_QUERY_SYNTAX 1615
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define ERROR_FUNCTION_FAILED 1627
#define INSTALLSTATE_UNKNOWN (-1)
#define MSIDBOPEN_READONLY 0
#define MSIDBOPEN_TRANSACT 1
#define MSIDBOPEN_DIRECT 2
#define MSIDBOPEN_CREATE 3
#define MSIDBOPEN_CREATEDIRECT 4
#define VT_EMPTY 0
#define VT_I2 2
#define VT_I4 3
#define VT_LPSTR 30
#define VT_FILETIME 64

enum kind { K_FREE, K_DB, K_VIEW, K_REC, K_SUMINFO };

typedef struct {
    enum kind kind;
    gpointer obj;       /* LibmsiDatabase/Query/Record/SummaryInfo */
    MSIHANDLE db;       /* view: its database handle */
    char *table;        /* view: the table of its query */
    int mode;           /* database: the MSIDBOPEN mode it was opened with */
    LibmsiDatabase *own_db; /* summary info opened from a path: its own database */
    UINT stream_field;  /* record: the field MsiRecordReadStream reads, */
    goffset stream_pos; /* and where its next read begins */
} handle_t;

static GMutex lock;
static GPtrArray *handles;           /* index = handle - 1 */
static UINT last_error;
static char *last_error_text;
static UINT ui_level = 5;

static MSIHANDLE new_handle(enum kind kind, gpointer obj)
{
    handle_t *h = g_new0(handle_t, 1);
    h->kind = kind;
    h->obj = obj;
    if (!handles)
        handles = g_ptr_array_new();
    for (guint i = 0; i < handles->len; i++)
        if (!g_ptr_array_index(handles, i)) {
            g_ptr_array_index(handles, i) = h;
            return i + 1;
        }
    g_ptr_array_add(handles, h);
    return handles->len;
}

static handle_t *get(MSIHANDLE hnd, enum kind kind)
{
    if (!handles || hnd == 0 || hnd > handles->len)
        return NULL;
    handle_t *h = g_ptr_array_index(handles, hnd - 1);
    return h && h->kind == kind ? h : NULL;
}

/* msi.dll's code for a libmsi error, kept as the last error for MsiGetLastErrorRecord */
static UINT fail(GError *err, UINT fallback)
{
    static const UINT codes[] = { 0, 5, 6, 8, 13, 14, 87, 110, 120, 234, 1168, 1246, 1608,
                                  1615, 1616, 1627, 1628, 1629, 1804 };
    UINT code = fallback;
    if (err && err->domain == LIBMSI_RESULT_ERROR && err->code > 0 && err->code < (int)G_N_ELEMENTS(codes))
        code = codes[err->code];
    last_error = code;
    g_free(last_error_text);
    last_error_text = g_strdup(err ? err->message : "");
    g_clear_error(&err);
    return code;
}

static char *u8(const WCHAR *s)
{
    return s ? g_utf16_to_utf8(s, -1, NULL, NULL, NULL) : NULL;
}

/* A Windows path as this file system has it: backslashes become slashes, the \\?\ prefix goes. */
static char *local_path(char *p)
{
    if (!p)
        return NULL;
    if (g_str_has_prefix(p, "\\\\?\\"))
        memmove(p, p + 4, strlen(p + 4) + 1);
    for (char *c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

/* msi.dll's buffer rule: the length (no terminator) goes back in *pcch; ERROR_MORE_DATA when a
   given buffer is too small. */
static UINT put_wide(const char *value, WCHAR *buf, UINT *pcch)
{
    glong len = 0;
    gunichar2 *w = g_utf8_to_utf16(value ? value : "", -1, NULL, &len, NULL);
    UINT ret = ERROR_SUCCESS;
    if (!pcch) {
        g_free(w);
        return buf ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS;
    }
    if (buf && *pcch > 0) {
        UINT n = (UINT)len < *pcch ? (UINT)len : *pcch - 1;
        memcpy(buf, w, n * sizeof(WCHAR));
        buf[n] = 0;
    }
    if (buf && *pcch <= (UINT)len)
        ret = ERROR_MORE_DATA;
    *pcch = len;
    g_free(w);
    return ret;
}

static UINT put_narrow(const char *value, char *buf, UINT *pcch)
{
    UINT len = strlen(value ? value : ""), ret = ERROR_SUCCESS;
    if (!pcch)
        return ERROR_INVALID_PARAMETER;
    if (buf && *pcch > 0) {
        UINT n = len < *pcch ? len : *pcch - 1;
        memcpy(buf, value ? value : "", n);
        buf[n] = 0;
    }
    if (buf && *pcch <= len)
        ret = ERROR_MORE_DATA;
    *pcch = len;
    return ret;
}

/* ---- database ---- */

/* libmsi writes a commit back to the file it opened; given an output path (persist), it deletes
   that file when the database is closed without a commit, so only a new output file is given. */
static UINT open_database(char *path, uintptr_t persist, int persist_is_text, const char *outpath, MSIHANDLE *out)
{
    GError *err = NULL;
    guint flags = 0;
    int mode = MSIDBOPEN_TRANSACT;
    if (!path || !out)
        return ERROR_INVALID_PARAMETER;
    local_path(path);
    if (!persist_is_text) {
        mode = (int)(persist & ~32u);   /* 32: MSIDBOPEN_PATCHFILE */
        if (persist & 32u)
            flags |= LIBMSI_DB_FLAGS_PATCH;
        if (mode == MSIDBOPEN_READONLY)
            flags |= LIBMSI_DB_FLAGS_READONLY;
        else if (mode == MSIDBOPEN_TRANSACT)
            flags |= LIBMSI_DB_FLAGS_TRANSACT;
        else if (mode == MSIDBOPEN_CREATE || mode == MSIDBOPEN_CREATEDIRECT)
            flags |= LIBMSI_DB_FLAGS_CREATE;
        else if (mode != MSIDBOPEN_DIRECT)
            return ERROR_INVALID_PARAMETER;
    } else
        flags |= LIBMSI_DB_FLAGS_TRANSACT;
    if (!(flags & LIBMSI_DB_FLAGS_CREATE) && !g_file_test(path, G_FILE_TEST_EXISTS))
        return fail(NULL, 110);   /* ERROR_OPEN_FAILED */
    LibmsiDatabase *db = libmsi_database_new(path, flags, persist_is_text ? outpath : NULL, &err);
    if (!db)
        return fail(err, 110);
    *out = new_handle(K_DB, db);
    get(*out, K_DB)->mode = mode;
    return ERROR_SUCCESS;
}

UINT MsiOpenDatabaseW(const WCHAR *path, uintptr_t persist, MSIHANDLE *out)
{
    g_mutex_lock(&lock);
    char *p = u8(path), *o = persist > 0xffff ? local_path(u8((const WCHAR *)persist)) : NULL;
    UINT ret = open_database(p, persist, persist > 0xffff, o, out);
    g_free(p);
    g_free(o);
    g_mutex_unlock(&lock);
    return ret;
}

UINT MsiOpenDatabase_u8(const char *path, UINT persist, uintptr_t *out)
{
    MSIHANDLE h = 0;
    g_mutex_lock(&lock);
    char *p = g_strdup(path);
    UINT ret = open_database(p, persist, 0, NULL, &h);
    g_free(p);
    g_mutex_unlock(&lock);
    if (out)
        *out = h;
    return ret;
}

int MsiGetDatabaseState(MSIHANDLE hdb)
{
    g_mutex_lock(&lock);
    handle_t *h = get(hdb, K_DB);
    int state = !h ? -1 : libmsi_database_is_readonly(h->obj) ? 0 : 1;
    g_mutex_unlock(&lock);
    return state;
}

UINT MsiDatabaseCommit(MSIHANDLE hdb)
{
    GError *err = NULL;
    UINT ret = ERROR_SUCCESS;
    g_mutex_lock(&lock);
    handle_t *h = get(hdb, K_DB);
    if (!h)
        ret = ERROR_INVALID_HANDLE;
    else if (!libmsi_database_is_readonly(h->obj) && !libmsi_database_commit(h->obj, &err))
        ret = fail(err, ERROR_FUNCTION_FAILED);
    g_mutex_unlock(&lock);
    return ret;
}

static int table_persistent(MSIHANDLE hdb, const char *table)
{
    GError *err = NULL;
    handle_t *h = get(hdb, K_DB);
    if (!h || !table)
        return 3;   /* MSICONDITION_ERROR */
    gboolean yes = libmsi_database_is_table_persistent(h->obj, table, &err);
    if (err) {
        g_clear_error(&err);
        return 2;   /* MSICONDITION_NONE: no such table */
    }
    return yes ? 1 : 0;
}

int MsiDatabaseIsTablePersistentW(MSIHANDLE hdb, const WCHAR *table)
{
    g_mutex_lock(&lock);
    char *t = u8(table);
    int ret = table_persistent(hdb, t);
    g_free(t);
    g_mutex_unlock(&lock);
    return ret;
}

int MsiDatabaseIsTablePersistent_u8(MSIHANDLE hdb, const char *table)
{
    g_mutex_lock(&lock);
    int ret = table_persistent(hdb, table);
    g_mutex_unlock(&lock);
    return ret;
}

static UINT primary_keys(MSIHANDLE hdb, const char *table, MSIHANDLE *out)
{
    GError *err = NULL;
    handle_t *h = get(hdb, K_DB);
    if (!h)
        return ERROR_INVALID_HANDLE;
    LibmsiRecord *rec = libmsi_database_get_primary_keys(h->obj, table, &err);
    if (!rec)
        return fail(err, 1628);   /* ERROR_INVALID_TABLE */
    *out = new_handle(K_REC, rec);
    return ERROR_SUCCESS;
}

UINT MsiDatabaseGetPrimaryKeysW(MSIHANDLE hdb, const WCHAR *table, MSIHANDLE *out)
{
    g_mutex_lock(&lock);
    char *t = u8(table);
    UINT ret = primary_keys(hdb, t, out);
    g_free(t);
    g_mutex_unlock(&lock);
    return ret;
}

UINT MsiDatabaseGetPrimaryKeys_u8(MSIHANDLE hdb, const char *table, uintptr_t *out)
{
    MSIHANDLE h = 0;
    g_mutex_lock(&lock);
    UINT ret = primary_keys(hdb, table, &h);
    g_mutex_unlock(&lock);
    if (ret == ERROR_SUCCESS)
        *out = h;
    return ret;
}

UINT MsiDatabaseExportW(MSIHANDLE hdb, const WCHAR *table, const WCHAR *folder, const WCHAR *file)
{
    GError *err = NULL;
    UINT ret = ERROR_SUCCESS;
    g_mutex_lock(&lock);
    handle_t *h = get(hdb, K_DB);
    char *t = u8(table), *d = local_path(u8(folder)), *f = local_path(u8(file));
    char *path = d && f ? g_build_filename(d, f, NULL) : NULL;
    int fd = path ? open(path, O_WRONLY | O_CREAT | O_TRUNC, 0644) : -1;
    if (!h)
        ret = ERROR_INVALID_HANDLE;
    else if (fd < 0)
        ret = fail(NULL, 110);
    else if (!libmsi_database_export(h->obj, t, fd, &err))
        ret = fail(err, ERROR_FUNCTION_FAILED);
    if (fd >= 0)
        close(fd);
    g_free(t); g_free(d); g_free(f); g_free(path);
    g_mutex_unlock(&lock);
    return ret;
}

UINT MsiDatabaseImportW(MSIHANDLE hdb, const WCHAR *folder, const WCHAR *file)
{
    GError *err = NULL;
    UINT ret = ERROR_SUCCESS;
    g_mutex_lock(&lock);
    handle_t *h = get(hdb, K_DB);
    char *d = local_path(u8(folder)), *f = local_path(u8(file));
    char *path = d && f ? g_build_filename(d, f, NULL) : NULL;
    if (!h)
        ret = ERROR_INVALID_HANDLE;
    else if (!path)
        ret = ERROR_INVALID_PARAMETER;
    else if (!libmsi_database_import(h->obj, path, &err))
        ret = fail(err, ERROR_FUNCTION_FAILED);
    g_free(d); g_free(f); g_free(path);
    g_mutex_unlock(&lock);
    return ret;
}

UINT MsiDatabaseApplyTransformW(MSIHANDLE hdb, const WCHAR *transform, int conditions)
{
    GError *err = NULL;
    UINT ret = ERROR_SUCCESS;
    g_mutex_lock(&lock);
    handle_t *h = get(hdb, K_DB);
    char *t = local_path(u8(transform));
    if (!h)
        ret = ERROR_INVALID_HANDLE;
    else if (!t || !g_file_test(t, G_FILE_TEST_EXISTS))
        ret = fail(NULL, 110);
    else if (!libmsi_database_apply_transform(h->obj, t, &err))
        ret = fail(err, 1624);   /* ERROR_INSTALL_TRANSFORM_FAILURE */
    g_free(t);
    g_mutex_unlock(&lock);
    return ret;
}

/* libmsi cannot write a transform: msi.dll's failure code */
UINT MsiDatabaseGenerateTransformW(MSIHANDLE hdb, MSIHANDLE href, const WCHAR *file, int r1, int r2)
{
    return ERROR_FUNCTION_FAILED;
}

UINT MsiCreateTransformSummaryInfoW(MSIHANDLE hdb, MSIHANDLE href, const WCHAR *file, int errs, int validation)
{
    return ERROR_FUNCTION_FAILED;
}

/* ---- views ---- */

/* The table a query works on: the name after FROM, INTO or UPDATE. */
static char *query_table(const char *sql)
{
    static const char *words[] = { "FROM", "INTO", "UPDATE" };
    char *up = g_ascii_strup(sql, -1), *table = NULL;
    for (guint i = 0; i < G_N_ELEMENTS(words) && !table; i++) {
        for (char *at = strstr(up, words[i]); at && !table; at = strstr(at + 1, words[i])) {
            const char *p = sql + (at - up) + strlen(words[i]), *e;
            if ((at > up && !g_ascii_isspace(at[-1])) || !g_ascii_isspace(*p))
                continue;
            while (g_ascii_isspace(*p))
                p++;
            if (*p == '`')
                p++;
            for (e = p; *e && *e != '`' && *e != ',' && !g_ascii_isspace(*e); e++)
                ;
            if (e > p)
                table = g_strndup(p, e - p);
        }
    }
    g_free(up);
    return table;
}

static UINT open_view(MSIHANDLE hdb, const char *sql, MSIHANDLE *out)
{
    GError *err = NULL;
    handle_t *h = get(hdb, K_DB);
    if (!h)
        return ERROR_INVALID_HANDLE;
    if (!sql || !out)
        return ERROR_INVALID_PARAMETER;
    LibmsiQuery *q = libmsi_query_new(h->obj, sql, &err);
    if (!q)
        return fail(err, ERROR_BAD_QUERY_SYNTAX);
    *out = new_handle(K_VIEW, q);
    handle_t *v = get(*out, K_VIEW);
    v->db = hdb;
    v->table = query_table(sql);
    return ERROR_SUCCESS;
}

UINT MsiDatabaseOpenViewW(MSIHANDLE hdb, const WCHAR *sql, MSIHANDLE *out)
{
    g_mutex_lock(&lock);
    char *s = u8(sql);
    UINT ret = open_view(hdb, s, out);
    g_free(s);
    g_mutex_unlock(&lock);
    return ret;
}

UINT MsiDatabaseOpenView_u8(MSIHANDLE hdb, const char *sql, uintptr_t *out)
{
    MSIHANDLE h = 0;
    g_mutex_lock(&lock);
    UINT ret = open_view(hdb, sql, &h);
    g_mutex_unlock(&lock);
    if (out)
        *out = h;
    return ret;
}

UINT MsiViewExecute(MSIHANDLE hview, MSIHANDLE hrec)
{
    GError *err = NULL;
    UINT ret = ERROR_SUCCESS;
    g_mutex_lock(&lock);
    handle_t *v = get(hview, K_VIEW), *r = get(hrec, K_REC);
    if (!v || (hrec && !r))
        ret = ERROR_INVALID_HANDLE;
    else if (!libmsi_query_execute(v->obj, r ? r->obj : NULL, &err))
        ret = fail(err, ERROR_FUNCTION_FAILED);
    g_mutex_unlock(&lock);
    return ret;
}

static UINT fetch(MSIHANDLE hview, MSIHANDLE *out)
{
    GError *err = NULL;
    handle_t *v = get(hview, K_VIEW);
    if (!v)
        return ERROR_INVALID_HANDLE;
    LibmsiRecord *rec = libmsi_query_fetch(v->obj, &err);
    if (!rec) {
        if (!err)
            return ERROR_NO_MORE_ITEMS;
        return fail(err, ERROR_FUNCTION_FAILED);
    }
    *out = new_handle(K_REC, rec);
    return ERROR_SUCCESS;
}

UINT MsiViewFetch(MSIHANDLE hview, MSIHANDLE *out)
{
    MSIHANDLE h = 0;
    g_mutex_lock(&lock);
    UINT ret = fetch(hview, &h);
    g_mutex_unlock(&lock);
    if (ret == ERROR_SUCCESS)
        *out = h;
    return ret;
}

UINT MsiViewFetch_u8(MSIHANDLE hview, uintptr_t *out)
{
    MSIHANDLE h = 0;
    g_mutex_lock(&lock);
    UINT ret = fetch(hview, &h);
    g_mutex_unlock(&lock);
    if (ret == ERROR_SUCCESS)
        *out = h;
    return ret;
}

static UINT column_info(MSIHANDLE hview, int info, MSIHANDLE *out)
{
    GError *err = NULL;
    handle_t *v = get(hview, K_VIEW);
    if (!v)
        return ERROR_INVALID_HANDLE;
    LibmsiRecord *rec = libmsi_query_get_column_info(v->obj, info, &err);
    if (!rec)
        return fail(err, ERROR_FUNCTION_FAILED);
    *out = new_handle(K_REC, rec);
    return ERROR_SUCCESS;
}

UINT MsiViewGetColumnInfo(MSIHANDLE hview, int info, MSIHANDLE *out)
{
    MSIHANDLE h = 0;
    g_mutex_lock(&lock);
    UINT ret = column_info(hview, info, &h);
    g_mutex_unlock(&lock);
    if (ret == ERROR_SUCCESS)
        *out = h;
    return ret;
}

UINT MsiViewGetColumnInfo_u8(MSIHANDLE hview, int info, uintptr_t *out)
{
    MSIHANDLE h = 0;
    g_mutex_lock(&lock);
    UINT ret = column_info(hview, info, &h);
    g_mutex_unlock(&lock);
    if (ret == ERROR_SUCCESS)
        *out = h;
    return ret;
}

UINT MsiViewClose(MSIHANDLE hview)
{
    GError *err = NULL;
    UINT ret = ERROR_SUCCESS;
    g_mutex_lock(&lock);
    handle_t *v = get(hview, K_VIEW);
    if (!v)
        ret = ERROR_INVALID_HANDLE;
    else if (!libmsi_query_close(v->obj, &err))
        ret = fail(err, ERROR_FUNCTION_FAILED);
    g_mutex_unlock(&lock);
    return ret;
}

/* MSIDBERROR of the view's last failed modify; libmsi's codes are shifted from msi.dll's. */
static int view_error(MSIHANDLE hview, char **column)
{
    GError *err = NULL;
    handle_t *v = get(hview, K_VIEW);
    if (!v)
        return -3;   /* MSIDBERROR_INVALIDARG */
    libmsi_query_get_error(v->obj, column, &err);
    int code = err && err->domain == LIBMSI_DB_ERROR ? err->code : 0;
    g_clear_error(&err);
    return code == 0 ? 0 : code <= 3 ? code - 4 : code - 3;
}

int MsiViewGetErrorW(MSIHANDLE hview, WCHAR *buf, UINT *pcch)
{
    char *col = NULL;
    g_mutex_lock(&lock);
    int ret = view_error(hview, &col);
    if (put_wide(col, buf, pcch) == ERROR_MORE_DATA)
        ret = -2;   /* MSIDBERROR_MOREDATA */
    g_free(col);
    g_mutex_unlock(&lock);
    return ret;
}

int MsiViewGetError_u8(MSIHANDLE hview, char *buf, UINT *pcch)
{
    char *col = NULL;
    g_mutex_lock(&lock);
    int ret = view_error(hview, &col);
    if (put_narrow(col, buf, pcch) == ERROR_MORE_DATA)
        ret = -2;
    g_free(col);
    g_mutex_unlock(&lock);
    return ret;
}

/* Runs one SQL statement on the view's database with the given parameter record. */
static UINT run_sql(handle_t *v, const char *sql, LibmsiRecord *params)
{
    GError *err = NULL;
    handle_t *db = get(v->db, K_DB);
    if (!db)
        return ERROR_INVALID_HANDLE;
    LibmsiQuery *q = libmsi_query_new(db->obj, sql, &err);
    gboolean ok = q && libmsi_query_execute(q, params, &err);
    if (q) {
        libmsi_query_close(q, NULL);
        g_object_unref(q);
    }
    return ok ? ERROR_SUCCESS : fail(err, ERROR_FUNCTION_FAILED);
}

/* Copies field i to field j, as an integer where the column type (e.g. "i2", "I4") says so. */
static void copy_field(LibmsiRecord *from, guint i, LibmsiRecord *to, guint j, const char *type)
{
    if (libmsi_record_is_null(from, i))
        libmsi_record_set_string(to, j, NULL);
    else if (type && (*type == 'i' || *type == 'I'))
        libmsi_record_set_int(to, j, libmsi_record_get_int(from, i));
    else {
        char *s = libmsi_record_get_string(from, i);
        libmsi_record_set_string(to, j, s);
        g_free(s);
    }
}

/* "`a` = ? AND `b` = ?" over the key columns of the view, their values appended to params */
static void key_match(GString *sql, LibmsiRecord *names, LibmsiRecord *types, const gboolean *is_key,
                      LibmsiRecord *rec, LibmsiRecord *params, guint *np)
{
    guint n = libmsi_record_get_field_count(names);
    for (guint i = 1, j = 0; i <= n; i++)
        if (is_key[i]) {
            char *col = libmsi_record_get_string(names, i), *type = libmsi_record_get_string(types, i);
            g_string_append_printf(sql, "%s`%s` = ?", j++ ? " AND " : " WHERE ", col);
            copy_field(rec, i, params, ++*np, type);
            g_free(col);
            g_free(type);
        }
}

/* MsiViewModify over SQL on the view's table, finding the row by the table's primary keys. */
static UINT view_modify(MSIHANDLE hview, int mode, MSIHANDLE hrec)
{
    GError *err = NULL;
    handle_t *v = get(hview, K_VIEW), *r = get(hrec, K_REC), *db = v ? get(v->db, K_DB) : NULL;
    if (!v || !r || !db)
        return ERROR_INVALID_HANDLE;
    if (!v->table)
        return ERROR_FUNCTION_FAILED;
    LibmsiRecord *names = libmsi_query_get_column_info(v->obj, LIBMSI_COL_INFO_NAMES, &err);
    LibmsiRecord *types = names ? libmsi_query_get_column_info(v->obj, LIBMSI_COL_INFO_TYPES, &err) : NULL;
    LibmsiRecord *keys = types ? libmsi_database_get_primary_keys(db->obj, v->table, &err) : NULL;
    if (!keys) {
        g_clear_object(&names);
        g_clear_object(&types);
        return fail(err, ERROR_FUNCTION_FAILED);
    }
    guint n = libmsi_record_get_field_count(names), nk = libmsi_record_get_field_count(keys), nkeys = 0, np = 0;
    gboolean *is_key = g_new0(gboolean, n + 1);
    for (guint i = 1; i <= n; i++) {
        char *col = libmsi_record_get_string(names, i);
        for (guint k = 1; k <= nk && !is_key[i]; k++) {
            char *key = libmsi_record_get_string(keys, k);
            if (!g_strcmp0(col, key))
                is_key[i] = TRUE, nkeys++;
            g_free(key);
        }
        g_free(col);
    }
    GString *sql = g_string_new(NULL);
    LibmsiRecord *params = libmsi_record_new(n + nk);
    UINT ret = ERROR_FUNCTION_FAILED;
    if (nkeys == nk && (mode == 3 || mode == 4)) {
        /* ASSIGN, REPLACE: the row with these keys goes, then the record goes in */
        g_string_printf(sql, "DELETE FROM `%s`", v->table);
        key_match(sql, names, types, is_key, r->obj, params, &np);
        run_sql(v, sql->str, params);
        last_error = 0;
    }
    if (mode == 1 || (nkeys == nk && (mode == 3 || mode == 4))) {
        /* INSERT: the record's fields in the view's column order */
        g_string_printf(sql, "INSERT INTO `%s` (", v->table);
        for (guint i = 1; i <= n; i++) {
            char *col = libmsi_record_get_string(names, i);
            g_string_append_printf(sql, "%s`%s`", i > 1 ? ", " : "", col);
            g_free(col);
        }
        g_string_append(sql, ") VALUES (");
        for (guint i = 1; i <= n; i++)
            g_string_append(sql, i > 1 ? ", ?" : "?");
        g_string_append_c(sql, ')');
        ret = run_sql(v, sql->str, r->obj);
    } else if (nkeys == nk && mode == 2) {
        /* UPDATE: the non-key columns of the row with these keys */
        g_string_printf(sql, "UPDATE `%s` SET ", v->table);
        for (guint i = 1; i <= n; i++)
            if (!is_key[i]) {
                char *col = libmsi_record_get_string(names, i), *type = libmsi_record_get_string(types, i);
                g_string_append_printf(sql, "%s`%s` = ?", np ? ", " : "", col);
                copy_field(r->obj, i, params, ++np, type);
                g_free(col);
                g_free(type);
            }
        key_match(sql, names, types, is_key, r->obj, params, &np);
        ret = np > nkeys ? run_sql(v, sql->str, params) : ERROR_SUCCESS;
    } else if (nkeys == nk && mode == 6) {
        /* DELETE */
        g_string_printf(sql, "DELETE FROM `%s`", v->table);
        key_match(sql, names, types, is_key, r->obj, params, &np);
        ret = run_sql(v, sql->str, params);
    } else if (nkeys == nk && (mode == -1 || mode == 0)) {
        /* SEEK, REFRESH: the view's columns of the row with these keys, read into the record */
        g_string_append(sql, "SELECT ");
        for (guint i = 1; i <= n; i++) {
            char *col = libmsi_record_get_string(names, i);
            g_string_append_printf(sql, "%s`%s`", i > 1 ? ", " : "", col);
            g_free(col);
        }
        g_string_append_printf(sql, " FROM `%s`", v->table);
        key_match(sql, names, types, is_key, r->obj, params, &np);
        LibmsiQuery *q = libmsi_query_new(db->obj, sql->str, &err);
        LibmsiRecord *row = q && libmsi_query_execute(q, params, &err) ? libmsi_query_fetch(q, &err) : NULL;
        if (row) {
            for (guint i = 1; i <= n; i++) {
                char *type = libmsi_record_get_string(types, i);
                copy_field(row, i, r->obj, i, type);
                g_free(type);
            }
            ret = ERROR_SUCCESS;
            g_object_unref(row);
        } else
            ret = fail(err, ERROR_FUNCTION_FAILED);
        g_clear_object(&q);
    }
    /* MERGE, INSERT_TEMPORARY (libmsi's commit garbles a table holding temporary rows) and the
       VALIDATE modes (which need the _Validation rules) answer ERROR_FUNCTION_FAILED */
    g_free(is_key);
    g_string_free(sql, TRUE);
    g_object_unref(params);
    g_object_unref(names);
    g_object_unref(types);
    g_object_unref(keys);
    return ret;
}

UINT MsiViewModify(MSIHANDLE hview, int mode, MSIHANDLE hrec)
{
    g_mutex_lock(&lock);
    UINT ret = view_modify(hview, mode, hrec);
    g_mutex_unlock(&lock);
    return ret;
}

/* ---- records ---- */

uintptr_t MsiCreateRecord(UINT count)
{
    g_mutex_lock(&lock);
    MSIHANDLE h = count > 65535 ? 0 : new_handle(K_REC, libmsi_record_new(count));
    g_mutex_unlock(&lock);
    return h;
}

UINT MsiRecordGetFieldCount(MSIHANDLE hrec)
{
    g_mutex_lock(&lock);
    handle_t *r = get(hrec, K_REC);
    UINT n = r ? libmsi_record_get_field_count(r->obj) : (UINT)-1;
    g_mutex_unlock(&lock);
    return n;
}

int MsiRecordIsNull(MSIHANDLE hrec, UINT field)
{
    g_mutex_lock(&lock);
    handle_t *r = get(hrec, K_REC);
    int ret = !r || libmsi_record_is_null(r->obj, field);
    g_mutex_unlock(&lock);
    return ret;
}

int MsiRecordGetInteger(MSIHANDLE hrec, UINT field)
{
    g_mutex_lock(&lock);
    handle_t *r = get(hrec, K_REC);
    int ret = r ? libmsi_record_get_int(r->obj, field) : (int)LIBMSI_NULL_INT;
    g_mutex_unlock(&lock);
    return ret;
}

UINT MsiRecordSetInteger(MSIHANDLE hrec, UINT field, int value)
{
    g_mutex_lock(&lock);
    handle_t *r = get(hrec, K_REC);
    UINT ret = !r ? ERROR_INVALID_HANDLE
             : libmsi_record_set_int(r->obj, field, value) ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
    g_mutex_unlock(&lock);
    return ret;
}

UINT MsiRecordGetStringW(MSIHANDLE hrec, UINT field, WCHAR *buf, UINT *pcch)
{
    g_mutex_lock(&lock);
    handle_t *r = get(hrec, K_REC);
    UINT ret = ERROR_INVALID_HANDLE;
    if (r) {
        char *s = libmsi_record_is_null(r->obj, field) ? NULL : libmsi_record_get_string(r->obj, field);
        ret = put_wide(s, buf, pcch);
        g_free(s);
    }
    g_mutex_unlock(&lock);
    return ret;
}

UINT MsiRecordSetStringW(MSIHANDLE hrec, UINT field, const WCHAR *value)
{
    g_mutex_lock(&lock);
    handle_t *r = get(hrec, K_REC);
    char *s = u8(value);
    UINT ret = !r ? ERROR_INVALID_HANDLE
             : libmsi_record_set_string(r->obj, field, s && *s ? s : NULL) ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
    g_free(s);
    g_mutex_unlock(&lock);
    return ret;
}

UINT MsiRecordDataSize(MSIHANDLE hrec, UINT field)
{
    glong len = 0;
    g_mutex_lock(&lock);
    handle_t *r = get(hrec, K_REC);
    if (r && !libmsi_record_is_null(r->obj, field)) {
        char *s = libmsi_record_get_string(r->obj, field);
        g_free(g_utf8_to_utf16(s ? s : "", -1, NULL, &len, NULL));
        g_free(s);
    }
    g_mutex_unlock(&lock);
    return len;
}

UINT MsiRecordSetStreamW(MSIHANDLE hrec, UINT field, const WCHAR *path)
{
    g_mutex_lock(&lock);
    handle_t *r = get(hrec, K_REC);
    char *p = local_path(u8(path));
    UINT ret = !r ? ERROR_INVALID_HANDLE
             : !p || !g_file_test(p, G_FILE_TEST_IS_REGULAR) ? ERROR_FILE_NOT_FOUND
             : libmsi_record_load_stream(r->obj, field, p) ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
    if (r)
        r->stream_pos = 0;   /* a new stream is read from its start */
    g_free(p);
    g_mutex_unlock(&lock);
    return ret;
}

/* Reads a field's stream on from where the record's last read of it stopped (from the start for another
   field, or after a stream is set or the record cleared); without a buffer, the count of bytes left goes back in *pcb. */
UINT MsiRecordReadStream(MSIHANDLE hrec, UINT field, char *buf, UINT *pcb)
{
    UINT ret = ERROR_SUCCESS;
    g_mutex_lock(&lock);
    handle_t *r = get(hrec, K_REC);
    GInputStream *in = r && pcb ? libmsi_record_get_stream(r->obj, field) : NULL;
    if (!r)
        ret = ERROR_INVALID_HANDLE;
    else if (!pcb)
        ret = ERROR_INVALID_PARAMETER;
    else if (!in)
        ret = 1804;   /* ERROR_INVALID_DATATYPE: no stream in the field */
    else {
        if (r->stream_field != field) {
            r->stream_field = field;
            r->stream_pos = 0;
        }
        if (!buf) {
            if (g_seekable_seek(G_SEEKABLE(in), 0, G_SEEK_END, NULL, NULL))
                *pcb = (UINT)(g_seekable_tell(G_SEEKABLE(in)) - r->stream_pos);
            else
                ret = ERROR_FUNCTION_FAILED;
        } else {
            gsize n = 0;
            if (!g_seekable_seek(G_SEEKABLE(in), r->stream_pos, G_SEEK_SET, NULL, NULL)
                || !g_input_stream_read_all(in, buf, *pcb, &n, NULL, NULL))
                ret = ERROR_FUNCTION_FAILED;
            r->stream_pos += n;
            *pcb = (UINT)n;
        }
        g_object_unref(in);
    }
    g_mutex_unlock(&lock);
    return ret;
}

UINT MsiRecordClearData(MSIHANDLE hrec)
{
    g_mutex_lock(&lock);
    handle_t *r = get(hrec, K_REC);
    UINT ret = r && libmsi_record_clear(r->obj) ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
    if (r)
        r->stream_pos = 0;
    g_mutex_unlock(&lock);
    return ret;
}

/* The record of the last failure of this library: field 1 the error, field 2 libmsi's text. */
uintptr_t MsiGetLastErrorRecord(void)
{
    MSIHANDLE h = 0;
    g_mutex_lock(&lock);
    if (last_error) {
        LibmsiRecord *rec = libmsi_record_new(2);
        libmsi_record_set_int(rec, 1, last_error);
        libmsi_record_set_string(rec, 2, last_error_text);
        h = new_handle(K_REC, rec);
        last_error = 0;
    }
    g_mutex_unlock(&lock);
    return h;
}

/* Field 0 is the template, [n] stands for field n; without a template: "1: v1 2: v2 ". */
UINT MsiFormatRecordW(MSIHANDLE hinstall, MSIHANDLE hrec, WCHAR *buf, UINT *pcch)
{
    g_mutex_lock(&lock);
    handle_t *r = get(hrec, K_REC);
    UINT ret = ERROR_INVALID_HANDLE;
    if (r) {
        GString *out = g_string_new(NULL);
        guint n = libmsi_record_get_field_count(r->obj);
        char *tpl = libmsi_record_is_null(r->obj, 0) ? NULL : libmsi_record_get_string(r->obj, 0);
        if (!tpl || !*tpl) {
            for (guint i = 1; i <= n; i++) {
                char *s = libmsi_record_is_null(r->obj, i) ? NULL : libmsi_record_get_string(r->obj, i);
                g_string_append_printf(out, "%u: %s ", i, s ? s : "");
                g_free(s);
            }
        } else {
            for (const char *p = tpl; *p; p++) {
                char *end;
                unsigned long i = *p == '[' && g_ascii_isdigit(p[1]) ? strtoul(p + 1, &end, 10) : 0;
                if (i && *end == ']') {
                    char *s = i <= n && !libmsi_record_is_null(r->obj, i) ? libmsi_record_get_string(r->obj, i) : NULL;
                    g_string_append(out, s ? s : "");
                    g_free(s);
                    p = end;
                } else
                    g_string_append_c(out, *p);
            }
        }
        ret = put_wide(out->str, buf, pcch);
        g_free(tpl);
        g_string_free(out, TRUE);
    }
    g_mutex_unlock(&lock);
    return ret;
}

/* ---- summary information ---- */

static UINT summary_info(MSIHANDLE hdb, char *path, UINT updates, MSIHANDLE *out)
{
    GError *err = NULL;
    handle_t *h = get(hdb, K_DB);
    LibmsiDatabase *own = NULL;
    if (hdb && !h)
        return ERROR_INVALID_HANDLE;
    if (!h) {
        if (!path || !g_file_test(local_path(path), G_FILE_TEST_EXISTS))
            return fail(NULL, 110);
        own = libmsi_database_new(path, updates ? LIBMSI_DB_FLAGS_TRANSACT : LIBMSI_DB_FLAGS_READONLY, NULL, &err);
        if (!own)
            return fail(err, 110);
    }
    LibmsiSummaryInfo *si = libmsi_summary_info_new(h ? h->obj : own, updates, &err);
    if (!si) {
        if (own)
            g_object_unref(own);
        return fail(err, ERROR_FUNCTION_FAILED);
    }
    *out = new_handle(K_SUMINFO, si);
    get(*out, K_SUMINFO)->own_db = own;
    return ERROR_SUCCESS;
}

UINT MsiGetSummaryInformationW(MSIHANDLE hdb, const WCHAR *path, UINT updates, MSIHANDLE *out)
{
    g_mutex_lock(&lock);
    char *p = u8(path);
    UINT ret = summary_info(hdb, p, updates, out);
    g_free(p);
    g_mutex_unlock(&lock);
    return ret;
}

UINT MsiGetSummaryInformation_u8(MSIHANDLE hdb, const char *path, UINT updates, uintptr_t *out)
{
    MSIHANDLE h = 0;
    g_mutex_lock(&lock);
    char *p = g_strdup(path);
    UINT ret = summary_info(hdb, p, updates, &h);
    g_free(p);
    g_mutex_unlock(&lock);
    if (ret == ERROR_SUCCESS)
        *out = h;
    return ret;
}

/* value types: msi.dll's VT_ codes; the code page is VT_I2, the other integers VT_I4 */
UINT MsiSummaryInfoGetPropertyW(MSIHANDLE hsi, UINT prop, UINT *type, int *ival, guint64 *ft, WCHAR *buf, UINT *pcch)
{
    GError *err = NULL;
    UINT ret = ERROR_SUCCESS;
    g_mutex_lock(&lock);
    handle_t *h = get(hsi, K_SUMINFO);
    if (!h) {
        g_mutex_unlock(&lock);
        return ERROR_INVALID_HANDLE;
    }
    LibmsiPropertyType t = libmsi_summary_info_get_property_type(h->obj, prop, &err);
    if (err)
        ret = fail(err, 1608);
    else if (t == LIBMSI_PROPERTY_TYPE_INT) {
        if (type) *type = prop == LIBMSI_PROPERTY_CODEPAGE ? VT_I2 : VT_I4;
        if (ival) *ival = libmsi_summary_info_get_int(h->obj, prop, NULL);
    } else if (t == LIBMSI_PROPERTY_TYPE_STRING) {
        if (type) *type = VT_LPSTR;
        ret = put_wide(libmsi_summary_info_get_string(h->obj, prop, NULL), buf, pcch);
    } else if (t == LIBMSI_PROPERTY_TYPE_FILETIME) {
        if (type) *type = VT_FILETIME;
        if (ft) *ft = libmsi_summary_info_get_filetime(h->obj, prop, NULL);
    } else if (type)
        *type = VT_EMPTY;
    g_mutex_unlock(&lock);
    return ret;
}

static UINT set_property(MSIHANDLE hsi, UINT prop, UINT type, int ival, const guint64 *ft, const char *s)
{
    GError *err = NULL;
    handle_t *h = get(hsi, K_SUMINFO);
    gboolean ok;
    if (!h)
        return ERROR_INVALID_HANDLE;
    if (type == VT_I2 || type == VT_I4)
        ok = libmsi_summary_info_set_int(h->obj, prop, ival, &err);
    else if (type == VT_LPSTR)
        ok = libmsi_summary_info_set_string(h->obj, prop, s ? s : "", &err);
    else if (type == VT_FILETIME && ft)
        ok = libmsi_summary_info_set_filetime(h->obj, prop, *ft, &err);
    else
        return 1629;   /* ERROR_DATATYPE_MISMATCH */
    return ok ? ERROR_SUCCESS : fail(err, 1629);
}

UINT MsiSummaryInfoSetPropertyW(MSIHANDLE hsi, UINT prop, UINT type, int ival, const guint64 *ft, const WCHAR *value)
{
    g_mutex_lock(&lock);
    char *s = u8(value);
    UINT ret = set_property(hsi, prop, type, ival, ft, s);
    g_free(s);
    g_mutex_unlock(&lock);
    return ret;
}

UINT MsiSummaryInfoSetProperty_u8(MSIHANDLE hsi, UINT prop, UINT type, int ival, const guint64 *ft, const char *value)
{
    g_mutex_lock(&lock);
    UINT ret = set_property(hsi, prop, type, ival, ft, value);
    g_mutex_unlock(&lock);
    return ret;
}

UINT MsiSummaryInfoPersist(MSIHANDLE hsi)
{
    GError *err = NULL;
    UINT ret = ERROR_SUCCESS;
    g_mutex_lock(&lock);
    handle_t *h = get(hsi, K_SUMINFO);
    if (!h)
        ret = ERROR_INVALID_HANDLE;
    else if (!libmsi_summary_info_persist(h->obj, &err) || (h->own_db && !libmsi_database_commit(h->own_db, &err)))
        ret = fail(err, ERROR_FUNCTION_FAILED);
    g_mutex_unlock(&lock);
    return ret;
}

/* ---- handles ---- */

UINT MsiCloseHandle(MSIHANDLE hany)
{
    g_mutex_lock(&lock);
    if (!handles || hany == 0 || hany > handles->len || !g_ptr_array_index(handles, hany - 1)) {
        g_mutex_unlock(&lock);
        return hany ? ERROR_INVALID_HANDLE : ERROR_SUCCESS;
    }
    handle_t *h = g_ptr_array_index(handles, hany - 1);
    /* a database opened in direct mode keeps its changes without a commit */
    if (h->kind == K_DB && (h->mode == MSIDBOPEN_DIRECT || h->mode == MSIDBOPEN_CREATEDIRECT))
        libmsi_database_commit(h->obj, NULL);
    g_object_unref(h->obj);
    if (h->own_db)
        g_object_unref(h->own_db);
    g_free(h->table);
    g_free(h);
    g_ptr_array_index(handles, hany - 1) = NULL;
    g_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

/* ---- files ---- */

/* The MD5 of the file as four little-endian integers, as msi.dll stores it in MsiFileHash. */
UINT MsiGetFileHashW(const WCHAR *path, UINT options, UINT *info)
{
    char *p = local_path(u8(path)), *data = NULL;
    gsize len = 0;
    UINT ret = ERROR_SUCCESS;
    if (!info || info[0] != 5 * sizeof(UINT) || options)
        ret = ERROR_INVALID_PARAMETER;
    else if (!p || !g_file_get_contents(p, &data, &len, NULL))
        ret = ERROR_FILE_NOT_FOUND;
    else {
        guint8 digest[16];
        gsize dlen = sizeof digest;
        GChecksum *sum = g_checksum_new(G_CHECKSUM_MD5);
        g_checksum_update(sum, (const guchar *)data, len);
        g_checksum_get_digest(sum, digest, &dlen);
        g_checksum_free(sum);
        for (int i = 0; i < 4; i++)
            info[1 + i] = digest[4 * i] | digest[4 * i + 1] << 8 | digest[4 * i + 2] << 16 | (UINT)digest[4 * i + 3] << 24;
    }
    g_free(p);
    g_free(data);
    return ret;
}

/* ---- the installed-product functions: this machine has no installed product ---- */

UINT MsiGetProductInfoW(const WCHAR *product, const WCHAR *property, WCHAR *buf, UINT *pcch)
{
    return ERROR_UNKNOWN_PRODUCT;
}

int MsiGetComponentPathW(const WCHAR *product, const WCHAR *component, WCHAR *buf, UINT *pcch)
{
    return INSTALLSTATE_UNKNOWN;
}

/* a shortcut with no Windows Installer descriptor */
UINT MsiGetShortcutTargetW(const WCHAR *shortcut, WCHAR *product, WCHAR *feature, WCHAR *component)
{
    return ERROR_FUNCTION_FAILED;
}

/* no install session can be opened, so no handle of one exists */
UINT MsiGetSourcePathW(MSIHANDLE hinstall, const WCHAR *folder, WCHAR *buf, UINT *pcch)
{
    return ERROR_INVALID_HANDLE;
}

/* opening a package starts an install session, which needs the installer service */
UINT MsiOpenPackageW(const WCHAR *package, MSIHANDLE *out)
{
    return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
}

UINT MsiOpenPackageExW(const WCHAR *package, UINT options, MSIHANDLE *out)
{
    return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
}

UINT MsiSetInternalUI(UINT level, void *hwnd)
{
    g_mutex_lock(&lock);
    UINT old = ui_level;
    if (level != 0)   /* INSTALLUILEVEL_NOCHANGE */
        ui_level = level;
    g_mutex_unlock(&lock);
    return old;
}
