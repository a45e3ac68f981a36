/* Stand-in for the FlatFileDatabase engine (flatfiledatabase.interop.dll), which can't be had:
 * it takes the same entry points as the engine and hands the SQL work to SQLite.
 * Each database is one SQLite file, <name>.db, in the data directory given to dll_init; its
 * password and its functions are kept in the tables ffdb_password and ffdb_function.
 * Functions are stored and shown, not run. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <sqlite3.h>

#define MSG_SIZE 1024
#define MAX_LOGINS 64

typedef struct { char *s; size_t len, cap; } text_t;

static char data_dir[4096] = ".";
static struct { char file[4200]; sqlite3 *db; } logins[MAX_LOGINS];

/* Writes UTF-8 text s as UTF-16LE with a NUL at its end into out, size bytes at most. */
static void put_utf16(unsigned char *out, size_t size, const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p && n + 6 <= size) {
        unsigned int c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80)
            c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            out[n++] = (0xD800 | (c >> 10)) & 0xFF;
            out[n++] = (0xD800 | (c >> 10)) >> 8;
            c = 0xDC00 | (c & 0x3FF);
        }
        out[n++] = c & 0xFF;
        out[n++] = c >> 8;
    }
    out[n++] = 0;
    out[n++] = 0;
}

static int say(unsigned char *msg, const char *text, int ok)
{
    put_utf16(msg, MSG_SIZE, text);
    return ok;
}

/* A reader's result: a malloc'd UTF-16LE copy of s, freed by dll_rs_close. */
static void *result(const char *s)
{
    size_t size = 2 * strlen(s) + 6;
    unsigned char *out = malloc(size);
    if (out)
        put_utf16(out, size, s);
    return out;
}

static void *error_result(unsigned char *msg, const char *text)
{
    say(msg, text, 0);
    return result("ERROR");
}

static void add(text_t *t, const char *s)
{
    size_t n = strlen(s);
    if (t->len + n + 1 > t->cap) {
        t->cap = 2 * (t->len + n + 1);
        t->s = realloc(t->s, t->cap);
    }
    memcpy(t->s + t->len, s, n + 1);
    t->len += n;
}

static void add_xml(text_t *t, const char *s)
{
    char one[2] = { 0, 0 };
    for (; *s; s++) {
        one[0] = *s;
        add(t, *s == '&' ? "&amp;" : *s == '<' ? "&lt;" : *s == '>' ? "&gt;" : *s == '"' ? "&quot;" : one);
    }
}

#define ROWS_START "<root><hasrows>1</hasrows>"

/* Ends the XML in t, begun with ROWS_START, that DataReader reads, and frees t. */
static void *rows_result(text_t *t, long rows, unsigned char *msg)
{
    char count[64];
    void *out;
    if (rows == 0) {
        free(t->s);
        say(msg, "No rows", 1);
        return result("<root><message>No rows</message></root>");
    }
    snprintf(count, sizeof count, "%ld %s", rows, rows == 1 ? "row" : "rows");
    say(msg, count, 1);
    add(t, "</root>");
    out = result(t->s);
    free(t->s);
    return out;
}

/* Copies the n-th word (from 0) of s into out, size bytes at most; returns the rest after it. */
static const char *word(const char *s, int n, char *out, size_t size)
{
    size_t len;
    for (;;) {
        s += strspn(s, " ");
        len = strcspn(s, " ");
        if (n-- == 0)
            break;
        s += len;
    }
    snprintf(out, size, "%.*s", (int)len, s);
    return s + len;
}

static void db_file(const char *name, char *file)
{
    snprintf(file, 4200, "%s/%s.db", data_dir, name);
}

static int login_of(const char *file)
{
    int i;
    for (i = 0; i < MAX_LOGINS; i++)
        if (logins[i].db && strcmp(logins[i].file, file) == 0)
            return i;
    return -1;
}

static void forget(int i)
{
    sqlite3_close(logins[i].db);
    logins[i].db = NULL;
}

/* The open database of a logged-in name, or NULL. */
static sqlite3 *logged_in(const char *name)
{
    char file[4200];
    int i;
    db_file(name, file);
    i = login_of(file);
    return i < 0 ? NULL : logins[i].db;
}

/* Prepares q on h and binds a and b, where given, to its parameters. */
static int prepare(sqlite3 *h, const char *q, const char *a, const char *b, sqlite3_stmt **st)
{
    int rc = sqlite3_prepare_v2(h, q, -1, st, NULL);
    if (rc == SQLITE_OK && a)
        sqlite3_bind_text(*st, 1, a, -1, SQLITE_TRANSIENT);
    if (rc == SQLITE_OK && b)
        sqlite3_bind_text(*st, 2, b, -1, SQLITE_TRANSIENT);
    return rc;
}

/* Runs sql on a logged-in database; done is its message, or NULL for the new row's id,
 * or "" for the number of rows changed. */
static int run(const char *db, const char *sql, unsigned char *msg, const char *done)
{
    sqlite3 *h = logged_in(db);
    char number[32];
    if (!h)
        return say(msg, "Not logged in", 0);
    if (sqlite3_exec(h, sql, NULL, NULL, NULL) != SQLITE_OK)
        return say(msg, sqlite3_errmsg(h), 0);
    if (!done)
        snprintf(number, sizeof number, "%lld", (long long)sqlite3_last_insert_rowid(h));
    else if (!*done)
        snprintf(number, sizeof number, "%d", sqlite3_changes(h));
    return say(msg, done && *done ? done : number, 1);
}

/* Runs a parameter statement q with a and b on a logged-in database. */
static int run_with(const char *db, const char *q, const char *a, const char *b, unsigned char *msg, const char *done)
{
    sqlite3 *h = logged_in(db);
    sqlite3_stmt *st = NULL;
    int ok;
    if (!h)
        return say(msg, "Not logged in", 0);
    ok = prepare(h, q, a, b, &st) == SQLITE_OK && sqlite3_step(st) == SQLITE_DONE;
    sqlite3_finalize(st);
    if (!ok)
        return say(msg, sqlite3_errmsg(h), 0);
    return say(msg, sqlite3_changes(h) > 0 ? done : "Not found", sqlite3_changes(h) > 0);
}

/* Runs the query q, with arg bound where given, on a logged-in database: a reader's result. */
static void *query(const char *db, const char *q, const char *arg, unsigned char *msg)
{
    sqlite3 *h = logged_in(db);
    sqlite3_stmt *st = NULL;
    text_t rows = { 0 };
    long count = 0;
    int i, rc;
    if (!h)
        return error_result(msg, "Not logged in");
    if (prepare(h, q, arg, NULL, &st) != SQLITE_OK)
        return error_result(msg, sqlite3_errmsg(h));
    add(&rows, ROWS_START);
    for (i = 0; i < sqlite3_column_count(st); i++) {
        add(&rows, "<col type=\"");
        add_xml(&rows, sqlite3_column_decltype(st, i) ? sqlite3_column_decltype(st, i) : "");
        add(&rows, "\">");
        add_xml(&rows, sqlite3_column_name(st, i));
        add(&rows, "</col>");
    }
    while ((rc = sqlite3_step(st)) == SQLITE_ROW) {
        add(&rows, "<r>");
        for (i = 0; i < sqlite3_column_count(st); i++) {
            if (sqlite3_column_type(st, i) == SQLITE_NULL) {
                add(&rows, "<c null=\"1\"/>");
                continue;
            }
            add(&rows, "<c>");
            add_xml(&rows, (const char *)sqlite3_column_text(st, i));
            add(&rows, "</c>");
        }
        add(&rows, "</r>");
        count++;
    }
    sqlite3_finalize(st);
    if (rc != SQLITE_DONE) {
        free(rows.s);
        return error_result(msg, sqlite3_errmsg(h));
    }
    return rows_result(&rows, count, msg);
}

void dll_init(const char *path)
{
    snprintf(data_dir, sizeof data_dir, "%s", path);
    mkdir(data_dir, 0777);
}

void dll_unload(void)
{
    int i;
    for (i = 0; i < MAX_LOGINS; i++)
        forget(i);
}

int dll_login(const char *db, const char *password, unsigned char *msg)
{
    char file[4200];
    sqlite3 *h = NULL;
    sqlite3_stmt *st = NULL;
    int ok = 0, i;
    db_file(db, file);
    if (access(file, F_OK) != 0)
        return say(msg, "Database not found", 0);
    if (sqlite3_open_v2(file, &h, SQLITE_OPEN_READWRITE, NULL) == SQLITE_OK
        && prepare(h, "SELECT password FROM ffdb_password", NULL, NULL, &st) == SQLITE_OK
        && sqlite3_step(st) == SQLITE_ROW)
        ok = strcmp((const char *)sqlite3_column_text(st, 0), password) == 0;
    sqlite3_finalize(st);
    if (!ok) {
        sqlite3_close(h);
        return say(msg, "Wrong password", 0);
    }
    if ((i = login_of(file)) >= 0)
        forget(i);
    for (i = 0; i < MAX_LOGINS && logins[i].db; i++)
        ;
    if (i == MAX_LOGINS) {
        sqlite3_close(h);
        return say(msg, "Too many logins", 0);
    }
    strcpy(logins[i].file, file);
    logins[i].db = h;
    return say(msg, "Logged in", 1);
}

void dll_print_licence_info(unsigned char *fullname, unsigned char *licencenumber, unsigned char *valid)
{
    put_utf16(fullname, MSG_SIZE, "Full name: none, this is the stand-in engine");
    put_utf16(licencenumber, MSG_SIZE, "Licence number: none");
    put_utf16(valid, MSG_SIZE, "Valid: no");
}

void dll_get_app_path(char *path)
{
    snprintf(path, 4096, "%s", data_dir);
}

void *dll_select(const char *db, const char *sql, unsigned char *msg)
{
    return query(db, sql, NULL, msg);
}

void *dll_show_databases(const char *db, unsigned char *msg)
{
    struct dirent **names;
    text_t rows = { 0 };
    long count = 0;
    int i, n = scandir(data_dir, &names, NULL, alphasort);
    if (n < 0)
        return error_result(msg, "No data directory");
    add(&rows, ROWS_START "<col type=\"\">name</col>");
    for (i = 0; i < n; i++) {
        size_t len = strlen(names[i]->d_name);
        if (len > 3 && strcmp(names[i]->d_name + len - 3, ".db") == 0) {
            names[i]->d_name[len - 3] = 0;
            add(&rows, "<r><c>");
            add_xml(&rows, names[i]->d_name);
            add(&rows, "</c></r>");
            count++;
        }
        free(names[i]);
    }
    free(names);
    return rows_result(&rows, count, msg);
}

void *dll_show_function(const char *db, const char *sql, unsigned char *msg)
{
    char name[256];
    word(sql, 2, name, sizeof name);
    return query(db, "SELECT name, statement FROM ffdb_function WHERE name = ?", name, msg);
}

void *dll_show_functions(const char *db, const char *sql, unsigned char *msg)
{
    return query(db, "SELECT name FROM ffdb_function ORDER BY name", NULL, msg);
}

void *dll_show_tables(const char *db, const char *sql, unsigned char *msg)
{
    return query(db, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'"
                     " AND name NOT IN ('ffdb_password', 'ffdb_function') ORDER BY name", NULL, msg);
}

void *dll_show_indexes(const char *db, const char *sql, unsigned char *msg)
{
    return query(db, "SELECT name, tbl_name FROM sqlite_master WHERE type = 'index' AND sql IS NOT NULL ORDER BY name", NULL, msg);
}

void *dll_show_index(const char *db, const char *sql, unsigned char *msg)
{
    char name[256];
    word(sql, 2, name, sizeof name);
    return query(db, "SELECT name FROM pragma_index_info(?) ORDER BY seqno", name, msg);
}

void *dll_show_table(const char *db, const char *sql, unsigned char *msg)
{
    char name[256];
    word(sql, 2, name, sizeof name);
    return query(db, "SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(?) ORDER BY cid", name, msg);
}

int dll_insert(const char *db, const char *sql, unsigned char *msg)
{
    return run(db, sql, msg, NULL);
}

int dll_update(const char *db, const char *sql, unsigned char *msg)
{
    return run(db, sql, msg, "");
}

int dll_delete(const char *db, const char *sql, unsigned char *msg)
{
    return run(db, sql, msg, "");
}

int dll_create_table(const char *db, const char *sql, unsigned char *msg)
{
    return run(db, sql, msg, "Table created");
}

int dll_create_index(const char *db, const char *sql, unsigned char *msg)
{
    return run(db, sql, msg, "Index created");
}

int dll_create_database(const char *db, const char *sql, unsigned char *msg)
{
    char name[256], file[4200];
    sqlite3 *h = NULL;
    int ok;
    word(sql, 2, name, sizeof name);
    db_file(name, file);
    if (!*name || access(file, F_OK) == 0)
        return say(msg, "Database exists", 0);
    ok = sqlite3_open(file, &h) == SQLITE_OK
        && sqlite3_exec(h, "CREATE TABLE ffdb_password(password TEXT NOT NULL);"
                           " INSERT INTO ffdb_password VALUES('');"
                           " CREATE TABLE ffdb_function(name TEXT PRIMARY KEY, statement TEXT NOT NULL)",
                        NULL, NULL, NULL) == SQLITE_OK;
    sqlite3_close(h);
    if (!ok)
        unlink(file);
    return say(msg, ok ? "Database created" : "Database not created", ok);
}

int dll_create_function(const char *db, const char *sql, unsigned char *msg)
{
    char name[256];
    word(sql, 2, name, sizeof name);
    return run_with(db, "INSERT INTO ffdb_function VALUES(?, ?)", name, sql, msg, "Function created");
}

int dll_change_password(const char *db, const char *sql, unsigned char *msg)
{
    char skipped[16];
    const char *password = word(sql, 1, skipped, sizeof skipped);
    password += strspn(password, " ");
    return run_with(db, "UPDATE ffdb_password SET password = ?", password, NULL, msg, "Password changed");
}

int dll_drop_table(const char *db, const char *sql, unsigned char *msg)
{
    return run(db, sql, msg, "Table dropped");
}

int dll_drop_function(const char *db, const char *sql, unsigned char *msg)
{
    char name[256];
    word(sql, 2, name, sizeof name);
    return run_with(db, "DELETE FROM ffdb_function WHERE name = ?", name, NULL, msg, "Function dropped");
}

int dll_drop_database(const char *db, const char *sql, unsigned char *msg)
{
    char name[256], file[4200];
    int i;
    word(sql, 2, name, sizeof name);
    db_file(name, file);
    i = login_of(file);
    if (i < 0)
        return say(msg, "Not logged in", 0);
    forget(i);
    unlink(file);
    return say(msg, "Database dropped", 1);
}

void dll_rs_close(void *result)
{
    free(result);
}
