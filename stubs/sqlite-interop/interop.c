/* Stand-in for SQLite.Interop.dll, the native engine of System.Data.SQLite 1.0.111, which the package serves for
 * x86-64 only. Built over Debian's libsqlite3: the standard sqlite3_* functions the provider imports are libsqlite3's
 * own (this library is linked to it, so Mono's lookup of an entry point in this library finds them there). The
 * entry points below are the ones System.Data.SQLite 1.0.111 imports that libsqlite3 does not hold (the *_interop
 * functions, interop_*, and the disposable virtual-table modules), each written from its P/Invoke declaration in
 * UnsafeNativeMethods. Strings are UTF-8 unless the name ends in 16; every length handed back is in bytes.
 * Not reachable through libsqlite3's public API, and answered as "not available": the interop's own SQL extension
 * functions (extFuncs; libsqlite3 holds the math functions), a function's collating sequence (BINARY, SQLite's
 * default), and the cursor numbers / cursor row ids of a running statement (used only by the KeyInfo reader). */
#include <sqlite3.h>
#include <stddef.h>
#include <stdint.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

static const char *utf8_len(const char *p, int *len)
{
    *len = p ? (int)strlen(p) : 0;
    return p;
}

static const void *utf16_len(const void *p, int *len)
{
    const uint16_t *s = p;
    int n = 0;
    while (s && s[n]) n++;
    *len = n * 2;
    return p;
}

/* ---- connections ---- */

EXPORT int sqlite3_open_interop(const char *filename, const char *vfsName, int flags, int extFuncs, sqlite3 **ppdb)
{
    int rc = sqlite3_open_v2(filename, ppdb, flags, vfsName);
    if (rc != SQLITE_OK && *ppdb) {
        sqlite3_close(*ppdb);
        *ppdb = NULL;
    }
    return rc;
}

/* As sqlite3_open16: the file name comes in UTF-8, a database it creates is UTF-16 (native byte order). */
EXPORT int sqlite3_open16_interop(const char *filename, const char *vfsName, int flags, int extFuncs, sqlite3 **ppdb)
{
    int rc = sqlite3_open_interop(filename, vfsName, flags, extFuncs, ppdb);
    if (rc == SQLITE_OK) sqlite3_exec(*ppdb, "PRAGMA encoding = 'UTF-16'", NULL, NULL, NULL);
    return rc;
}

EXPORT int sqlite3_close_interop(sqlite3 *db)
{
    return sqlite3_close_v2(db);
}

EXPORT const char *sqlite3_errmsg_interop(sqlite3 *db, int *plen)
{
    return utf8_len(sqlite3_errmsg(db), plen);
}

EXPORT int sqlite3_changes_interop(sqlite3 *db)
{
    return sqlite3_changes(db);
}

/* ---- statements ---- */

EXPORT int sqlite3_prepare_interop(sqlite3 *db, const char *sql, int nBytes, sqlite3_stmt **ppstmt,
                                   const char **pzTail, int *plen)
{
    int rc = sqlite3_prepare_v2(db, sql, nBytes, ppstmt, pzTail);
    utf8_len(*pzTail, plen);
    return rc;
}

EXPORT int sqlite3_finalize_interop(sqlite3_stmt *stmt)
{
    return sqlite3_finalize(stmt);
}

EXPORT int sqlite3_reset_interop(sqlite3_stmt *stmt)
{
    return sqlite3_reset(stmt);
}

EXPORT const char *sqlite3_bind_parameter_name_interop(sqlite3_stmt *stmt, int index, int *plen)
{
    return utf8_len(sqlite3_bind_parameter_name(stmt, index), plen);
}

EXPORT const char *sqlite3_column_name_interop(sqlite3_stmt *stmt, int index, int *plen)
{
    return utf8_len(sqlite3_column_name(stmt, index), plen);
}

EXPORT const void *sqlite3_column_name16_interop(sqlite3_stmt *stmt, int index, int *plen)
{
    return utf16_len(sqlite3_column_name16(stmt, index), plen);
}

EXPORT const char *sqlite3_column_decltype_interop(sqlite3_stmt *stmt, int index, int *plen)
{
    return utf8_len(sqlite3_column_decltype(stmt, index), plen);
}

EXPORT const void *sqlite3_column_decltype16_interop(sqlite3_stmt *stmt, int index, int *plen)
{
    return utf16_len(sqlite3_column_decltype16(stmt, index), plen);
}

EXPORT const char *sqlite3_column_database_name_interop(sqlite3_stmt *stmt, int index, int *plen)
{
    return utf8_len(sqlite3_column_database_name(stmt, index), plen);
}

EXPORT const void *sqlite3_column_database_name16_interop(sqlite3_stmt *stmt, int index, int *plen)
{
    return utf16_len(sqlite3_column_database_name16(stmt, index), plen);
}

EXPORT const char *sqlite3_column_table_name_interop(sqlite3_stmt *stmt, int index, int *plen)
{
    return utf8_len(sqlite3_column_table_name(stmt, index), plen);
}

EXPORT const void *sqlite3_column_table_name16_interop(sqlite3_stmt *stmt, int index, int *plen)
{
    return utf16_len(sqlite3_column_table_name16(stmt, index), plen);
}

EXPORT const char *sqlite3_column_origin_name_interop(sqlite3_stmt *stmt, int index, int *plen)
{
    return utf8_len(sqlite3_column_origin_name(stmt, index), plen);
}

EXPORT const void *sqlite3_column_origin_name16_interop(sqlite3_stmt *stmt, int index, int *plen)
{
    return utf16_len(sqlite3_column_origin_name16(stmt, index), plen);
}

/* The text first, then its size (SQLite's documented order: the size is that of the converted text). */
EXPORT const unsigned char *sqlite3_column_text_interop(sqlite3_stmt *stmt, int index, int *plen)
{
    const unsigned char *p = sqlite3_column_text(stmt, index);
    *plen = sqlite3_column_bytes(stmt, index);
    return p;
}

EXPORT const void *sqlite3_column_text16_interop(sqlite3_stmt *stmt, int index, int *plen)
{
    const void *p = sqlite3_column_text16(stmt, index);
    *plen = sqlite3_column_bytes16(stmt, index);
    return p;
}

/* The statement's cursors are internal to SQLite: no cursor is known for a table (-1), and no row id for a cursor. */
EXPORT int sqlite3_table_cursor_interop(sqlite3_stmt *stmt, int iDb, int tableRootPage)
{
    return -1;
}

EXPORT int sqlite3_cursor_rowid_interop(sqlite3_stmt *stmt, int cursor, sqlite3_int64 *prowid)
{
    *prowid = 0;
    return SQLITE_ERROR;
}

/* ---- schema ---- */

EXPORT int sqlite3_table_column_metadata_interop(sqlite3 *db, const char *zDbName, const char *zTableName,
                                                 const char *zColumnName, const char **pzDataType,
                                                 const char **pzCollSeq, int *pNotNull, int *pPrimaryKey,
                                                 int *pAutoinc, int *pdtLen, int *pcsLen)
{
    int rc = sqlite3_table_column_metadata(db, zDbName, zTableName, zColumnName, pzDataType, pzCollSeq,
                                           pNotNull, pPrimaryKey, pAutoinc);
    utf8_len(rc == SQLITE_OK ? *pzDataType : NULL, pdtLen);
    utf8_len(rc == SQLITE_OK ? *pzCollSeq : NULL, pcsLen);
    return rc;
}

/* Sort order (0 ascending, 1 descending), conflict action (2 abort for a unique index, else 0 none) and collation
 * of one column of an index, read from the index's pragmas. The collation stays valid until the thread's next call. */
EXPORT int sqlite3_index_column_info_interop(sqlite3 *db, const char *zDb, const char *zIndexName,
                                             const char *zColumnName, int *sortOrder, int *onError,
                                             const char **pzColl, int *plen)
{
    static __thread char *coll;
    sqlite3_stmt *stmt = NULL;
    char *sql = sqlite3_mprintf(
        "SELECT x.desc, x.coll, l.\"unique\" FROM \"%w\".sqlite_master AS m,"
        " pragma_index_list(m.tbl_name, ?1) AS l, pragma_index_xinfo(?2, ?1) AS x"
        " WHERE m.type = 'index' AND m.name = ?2 COLLATE NOCASE AND l.name = m.name AND x.name = ?3 COLLATE NOCASE",
        zDb ? zDb : "main");
    int rc = sql ? sqlite3_prepare_v2(db, sql, -1, &stmt, NULL) : SQLITE_NOMEM;
    sqlite3_free(sql);
    if (rc != SQLITE_OK) return rc;
    sqlite3_bind_text(stmt, 1, zDb ? zDb : "main", -1, SQLITE_STATIC);
    sqlite3_bind_text(stmt, 2, zIndexName, -1, SQLITE_STATIC);
    sqlite3_bind_text(stmt, 3, zColumnName, -1, SQLITE_STATIC);
    rc = sqlite3_step(stmt);
    if (rc == SQLITE_ROW) {
        *sortOrder = sqlite3_column_int(stmt, 0);
        sqlite3_free(coll);
        coll = sqlite3_mprintf("%s", (const char *)sqlite3_column_text(stmt, 1));
        *pzColl = utf8_len(coll, plen);
        *onError = sqlite3_column_int(stmt, 2) ? 2 : 0;
        rc = SQLITE_OK;
    } else if (rc == SQLITE_DONE) {
        rc = SQLITE_ERROR;
    }
    sqlite3_finalize(stmt);
    return rc;
}

/* ---- values and functions ---- */

EXPORT const unsigned char *sqlite3_value_text_interop(sqlite3_value *val, int *plen)
{
    const unsigned char *p = sqlite3_value_text(val);
    *plen = sqlite3_value_bytes(val);
    return p;
}

EXPORT const void *sqlite3_value_text16_interop(sqlite3_value *val, int *plen)
{
    const void *p = sqlite3_value_text16(val);
    *plen = sqlite3_value_bytes16(val);
    return p;
}

/* needCollSeq asks SQLite to pass the function the collating sequence of its arguments, which only SQLite's
 * internals can; such functions see SQLite's default BINARY collation (sqlite3_context_collseq_interop below). */
EXPORT int sqlite3_create_function_interop(sqlite3 *db, const char *zFunctionName, int nArg, int eTextRep,
                                           void *pvUser, void (*xFunc)(sqlite3_context *, int, sqlite3_value **),
                                           void (*xStep)(sqlite3_context *, int, sqlite3_value **),
                                           void (*xFinal)(sqlite3_context *), int needCollSeq)
{
    return sqlite3_create_function(db, zFunctionName, nArg, eTextRep, pvUser, xFunc, xStep, xFinal);
}

/* CollationTypeEnum.Binary = 1 */
EXPORT const char *sqlite3_context_collseq_interop(sqlite3_context *ctx, int *type, int *enc, int *plen)
{
    *type = 1;
    *enc = SQLITE_UTF8;
    return utf8_len("BINARY", plen);
}

EXPORT int sqlite3_context_collcompare_interop(sqlite3_context *ctx, const void *p1, int p1len, const void *p2,
                                               int p2len)
{
    int n = memcmp(p1, p2, p1len < p2len ? p1len : p2len);
    return n ? n : p1len - p2len;
}

/* ---- memory, backup, blobs ---- */

EXPORT int sqlite3_malloc_size_interop(void *p)
{
    return (int)sqlite3_msize(p);
}

EXPORT int sqlite3_backup_finish_interop(sqlite3_backup *backup)
{
    return sqlite3_backup_finish(backup);
}

EXPORT int sqlite3_blob_close_interop(sqlite3_blob *blob)
{
    return sqlite3_blob_close(blob);
}

/* ---- the interop library's own version and options ---- */

EXPORT const char *interop_libversion(void)
{
    return "1.0.111.0";
}

EXPORT const char *interop_sourceid(void)
{
    return "stubs/sqlite-interop over libsqlite3";
}

EXPORT int interop_compileoption_used(const char *zOptName)
{
    return 0;
}

EXPORT const char *interop_compileoption_get(int N)
{
    return NULL;
}

/* ---- disposable virtual-table modules ----
 * The provider hands the module's methods for the duration of the call only, so SQLite is given a copy (the
 * provider's struct holds the methods up to xRollbackTo). Disposing the module leaves the copy in place for the
 * tables SQLite may still hold, with methods that refuse (SQLITE_MISUSE) or end quietly (close, disconnect). */

static int gone_create(sqlite3 *db, void *aux, int argc, const char *const *argv, sqlite3_vtab **pp, char **err)
{
    return SQLITE_MISUSE;
}
static int gone_best_index(sqlite3_vtab *vtab, sqlite3_index_info *info) { return SQLITE_MISUSE; }
static int gone_vtab_ok(sqlite3_vtab *vtab) { return SQLITE_OK; }
static int gone_vtab(sqlite3_vtab *vtab) { return SQLITE_MISUSE; }
static int gone_open(sqlite3_vtab *vtab, sqlite3_vtab_cursor **pp) { return SQLITE_MISUSE; }
static int gone_close(sqlite3_vtab_cursor *cur) { return SQLITE_OK; }
static int gone_filter(sqlite3_vtab_cursor *cur, int idxNum, const char *idxStr, int argc, sqlite3_value **argv)
{
    return SQLITE_MISUSE;
}
static int gone_next(sqlite3_vtab_cursor *cur) { return SQLITE_MISUSE; }
static int gone_eof(sqlite3_vtab_cursor *cur) { return 1; }
static int gone_column(sqlite3_vtab_cursor *cur, sqlite3_context *ctx, int i) { return SQLITE_MISUSE; }
static int gone_rowid(sqlite3_vtab_cursor *cur, sqlite3_int64 *rowid) { return SQLITE_MISUSE; }
static int gone_update(sqlite3_vtab *vtab, int argc, sqlite3_value **argv, sqlite3_int64 *rowid)
{
    return SQLITE_MISUSE;
}
static int gone_find_function(sqlite3_vtab *vtab, int nArg, const char *zName,
                              void (**pxFunc)(sqlite3_context *, int, sqlite3_value **), void **ppArg)
{
    return 0;
}
static int gone_rename(sqlite3_vtab *vtab, const char *zNew) { return SQLITE_MISUSE; }
static int gone_savepoint(sqlite3_vtab *vtab, int i) { return SQLITE_MISUSE; }

EXPORT sqlite3_module *sqlite3_create_disposable_module(sqlite3 *db, const char *zName, const sqlite3_module *module,
                                                        void *pClientData, void (*xDestroy)(void *))
{
    sqlite3_module *copy = sqlite3_malloc(sizeof *copy);
    if (!copy) return NULL;
    memset(copy, 0, sizeof *copy);
    memcpy(copy, module, offsetof(sqlite3_module, xRollbackTo) + sizeof module->xRollbackTo);
    if (sqlite3_create_module_v2(db, zName, copy, pClientData, xDestroy) != SQLITE_OK) {
        sqlite3_free(copy);
        return NULL;
    }
    return copy;
}

EXPORT void sqlite3_dispose_module(sqlite3_module *module)
{
    if (!module) return;
    module->xCreate = gone_create;
    module->xConnect = gone_create;
    module->xBestIndex = gone_best_index;
    module->xDisconnect = gone_vtab_ok;
    module->xDestroy = gone_vtab_ok;
    module->xOpen = gone_open;
    module->xClose = gone_close;
    module->xFilter = gone_filter;
    module->xNext = gone_next;
    module->xEof = gone_eof;
    module->xColumn = gone_column;
    module->xRowid = gone_rowid;
    module->xUpdate = gone_update;
    module->xBegin = gone_vtab;
    module->xSync = gone_vtab;
    module->xCommit = gone_vtab;
    module->xRollback = gone_vtab_ok;
    module->xFindFunction = gone_find_function;
    module->xRename = gone_rename;
    module->xSavepoint = gone_savepoint;
    module->xRelease = gone_savepoint;
    module->xRollbackTo = gone_savepoint;
}
