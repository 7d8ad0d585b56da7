/*
 * win32.c - a stand-in for the Windows host's API under Mono (Linux and other non-Windows
 * systems). Windows is the host the program is written for and is not rebuilt here: on Windows
 * the program calls the real user32.dll and kernel32.dll, and this library is neither built nor
 * loaded. Under Mono, App.config (copied as MirScriptEditor.exe.config) maps, with os="!windows",
 * exactly the entry points below to this library and nothing else:
 *
 *   user32   SendMessageW (EM_POSFROMCHAR), GetUpdateRect
 *   kernel32 CreateFileW, GetFileAttributesW, GetLongPathNameW, GetVolumeInformationW,
 *            CreateDirectoryW, GetFileInformationByHandle
 *
 * Window calls are answered by the WinForms control itself, through Mono's embedding API (its
 * symbols are exported by the running mono binary, so this library is not linked against a
 * runtime). CreateFileW opens through Mono's own System.IO.MonoIO.Open, so the handle it returns
 * is one Mono knows: FileStream accepts it and SafeFileHandle.Dispose really closes it. The other
 * file calls are plain POSIX. Errors are left in errno as Win32 error codes, which is what Mono's
 * Marshal.GetLastWin32Error reads after a SetLastError=true call.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <unistd.h>
#include <mono/jit/jit.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/debug-helpers.h>
#include <mono/metadata/image.h>
#include <mono/metadata/object.h>
#include <mono/metadata/threads.h>

/* Exported by the runtime but not in the installed headers. No-ops under preemptive suspend. */
extern void *mono_threads_enter_gc_unsafe_region(void **stackdata);
extern void mono_threads_exit_gc_unsafe_region(void *cookie, void **stackdata);

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int32_t BOOL;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { DWORD low, high; } FILETIME;
typedef struct { DWORD length; void *descriptor; BOOL inherit; } SECURITY_ATTRIBUTES;
typedef struct {
    DWORD attributes;
    FILETIME creation, access, write;
    DWORD volume, size_high, size_low, links, index_high, index_low;
} BY_HANDLE_FILE_INFORMATION;

#define INVALID_FILE_ATTRIBUTES 0xFFFFFFFFu
#define INVALID_HANDLE_VALUE ((intptr_t)-1)
#define ATTR_READONLY 0x1u
#define ATTR_HIDDEN 0x2u
#define ATTR_DIRECTORY 0x10u
#define ATTR_NORMAL 0x80u
#define ATTR_REPARSE_POINT 0x400u
#define FLAG_BACKUP_SEMANTICS 0x02000000u
#define FLAG_OPEN_REPARSE_POINT 0x00200000u

/* ---- helpers ---------------------------------------------------------------------------- */

static int fail(int win32_error) { errno = win32_error; return 0; }

/* UTF-16 to UTF-8 (unpaired surrogates are kept as 3-byte forms). With MONO_IOMAP set, Mono
 * reads '\' as '/' (measured: Mono 6.8 still does this, though not case folding), and so does
 * this library, so paths mean the same to both. Returns NULL (and errno 87) for a null path. */
static char *path_of(const WCHAR *s)
{
    size_t n = 0, i;
    char *out, *p;
    const char *map = getenv("MONO_IOMAP");
    if (!s) { errno = 87; return NULL; }
    while (s[n]) n++;
    if (!(p = out = malloc(n * 3 + 1))) { errno = 8; return NULL; }
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (map && *map && c == '\\') c = '/';
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* errno to Win32 error. ENOENT is ERROR_FILE_NOT_FOUND when the parent folder exists and
 * ERROR_PATH_NOT_FOUND when it does not, as on Windows. */
static int win32_error(int e, const char *path)
{
    switch (e) {
    case ENOENT: {
        struct stat s;
        char *parent = path ? strdup(path) : NULL, *slash = parent ? strrchr(parent, '/') : NULL;
        int found = path && !slash;   /* a bare name lives in the current folder */
        if (slash) { slash[slash == parent] = 0; found = stat(parent, &s) == 0 && S_ISDIR(s.st_mode); }
        free(parent);
        return found ? 2 : 3;
    }
    case ENOTDIR: return 3;                 /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: return 5;      /* ERROR_ACCESS_DENIED */
    case EBADF: return 6;                   /* ERROR_INVALID_HANDLE */
    case ENOMEM: return 8;                  /* ERROR_NOT_ENOUGH_MEMORY */
    case EMFILE: case ENFILE: return 4;     /* ERROR_TOO_MANY_OPEN_FILES */
    case EROFS: return 19;                  /* ERROR_WRITE_PROTECT */
    case EBUSY: return 32;                  /* ERROR_SHARING_VIOLATION */
    case EINVAL: return 87;                 /* ERROR_INVALID_PARAMETER */
    case ENOSPC: return 112;                /* ERROR_DISK_FULL */
    case EEXIST: return 183;                /* ERROR_ALREADY_EXISTS */
    case ENAMETOOLONG: return 206;          /* ERROR_FILENAME_EXCED_RANGE */
    case ELOOP: return 1921;                /* ERROR_CANT_RESOLVE_FILENAME */
    default: return 31;                     /* ERROR_GEN_FAILURE */
    }
}

static DWORD volume_serial(dev_t dev) { return (DWORD)((uint64_t)dev ^ ((uint64_t)dev >> 32)); }

static FILETIME filetime(struct timespec t)
{   /* 100 ns ticks since 1601-01-01 */
    uint64_t v = ((uint64_t)t.tv_sec + 11644473600ull) * 10000000ull + (uint64_t)t.tv_nsec / 100;
    FILETIME f = { (DWORD)v, (DWORD)(v >> 32) };
    return f;
}

/* Attributes as Mono's File.GetAttributes gives them: Directory, ReadOnly (no owner write bit),
 * Hidden (name starting with '.'), ReparsePoint for a symbolic link (the link itself, like
 * Windows; a link to a folder is also Directory), Normal when nothing else applies. */
static DWORD attributes_of(const char *path, const struct stat *link)
{
    struct stat target;
    const struct stat *s = link;
    const char *name = path ? strrchr(path, '/') : NULL;
    DWORD a = 0;
    if (S_ISLNK(link->st_mode)) { a |= ATTR_REPARSE_POINT; s = stat(path, &target) == 0 ? &target : NULL; }
    if (s && S_ISDIR(s->st_mode)) a |= ATTR_DIRECTORY;
    if (s && !(s->st_mode & S_IWUSR) && !S_ISLNK(link->st_mode)) a |= ATTR_READONLY;
    name = name ? name + 1 : path;
    if (name && name[0] == '.' && strcmp(name, ".") && strcmp(name, "..")) a |= ATTR_HIDDEN;
    return a ? a : ATTR_NORMAL;
}

/* ---- managed calls through Mono's embedding API ----------------------------------------- */

static MonoObject *invoke(MonoMethod *method, void *target, void **args)
{
    MonoObject *exception = NULL, *result;
    if (!method) return NULL;
    result = mono_runtime_invoke(method, target, args, &exception);
    return exception ? NULL : result;
}

/* Callers are managed threads already; this only makes sure of it and of the domain. */
static void attach(void)
{
    MonoDomain *domain = mono_domain_get();
    mono_thread_attach(domain ? domain : mono_get_root_domain());
}

static MonoClass *winforms_class(const char *name)
{
    MonoImage *image = mono_image_loaded("System.Windows.Forms");
    return image ? mono_class_from_name(image, "System.Windows.Forms", name) : NULL;
}

static MonoMethod *find_method(MonoClass *cls, const char *name, int count)
{
    return cls ? mono_class_get_method_from_name(cls, name, count) : NULL;
}

static MonoMethod *monoio(const char *signature)
{
    MonoClass *cls = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO");
    MonoMethodDesc *desc = mono_method_desc_new(signature, 1);
    MonoMethod *m = cls && desc ? mono_method_desc_search_in_class(desc, cls) : NULL;
    if (desc) mono_method_desc_free(desc);
    return m;
}

/* ---- user32 ------------------------------------------------------------------------------- */

/* The control's own TextBoxBase.GetPositionFromCharIndex, in client coordinates. */
static int position_of(void *hwnd, int32_t index, POINT *point)
{
    static MonoMethod *from_handle, *position;
    void *stack, *cookie = mono_threads_enter_gc_unsafe_region(&stack), *args[1] = { &hwnd };
    int found = 0;
    attach();
    MonoClass *textbox = winforms_class("TextBoxBase");
    if (!from_handle) from_handle = find_method(winforms_class("Control"), "FromHandle", 1);
    if (!position) position = find_method(textbox, "GetPositionFromCharIndex", 1);
    MonoObject *control = invoke(from_handle, NULL, args);
    if (control && position && mono_object_isinst(control, textbox)) {
        void *index_arg[1] = { &index };
        MonoObject *result = invoke(mono_object_get_virtual_method(control, position), control, index_arg);
        if (result) { *point = *(POINT *)mono_object_unbox(result); found = 1; }
    }
    mono_threads_exit_gc_unsafe_region(cookie, &stack);
    return found;
}

/* Only EM_POSFROMCHAR is answered. The program sends RichEdit's form, WM_USER+38 (0x426) with a
 * POINT* in wParam and the index in lParam; 0xD6 is taken in that form too when wParam is a
 * pointer, and otherwise in the edit-control form (index in wParam, packed x/y returned). Any
 * other message, such as MainForm's EM_SETCUEBANNER, is not handled and returns 0. */
intptr_t SendMessageW(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    POINT p;
    int pointer = (uintptr_t)wparam >= 0x10000;   /* the first 64 KiB are never mapped */
    if (msg != 0x00D6 && (msg != 0x0426 || !pointer)) return 0;
    if (!position_of(hwnd, (int32_t)(pointer ? lparam : wparam), &p)) return pointer ? 0 : -1;
    if (pointer) { *(POINT *)wparam = p; return 0; }
    return (intptr_t)((uint32_t)(uint16_t)p.x | (uint32_t)(uint16_t)p.y << 16);
}

/* The bounding box of the window's pending invalid area, which Mono keeps on its Hwnd
 * (Hwnd.Invalid, the union of invalidated client rectangles) until the paint clears it. */
BOOL GetUpdateRect(void *hwnd, RECT *rect, BOOL erase)
{
    static MonoMethod *from_handle, *invalid;
    void *stack, *cookie, *args[1] = { &hwnd };
    BOOL found = 0;
    (void)erase;
    if (rect) memset(rect, 0, sizeof *rect);
    cookie = mono_threads_enter_gc_unsafe_region(&stack);
    attach();
    if (!from_handle) from_handle = find_method(winforms_class("Hwnd"), "ObjectFromHandle", 1);
    if (!invalid) invalid = find_method(winforms_class("Hwnd"), "get_Invalid", 0);
    MonoObject *window = invoke(from_handle, NULL, args);
    MonoObject *area = window ? invoke(invalid, window, NULL) : NULL;
    if (area) {
        int32_t *r = mono_object_unbox(area);   /* System.Drawing.Rectangle: x, y, width, height */
        if (r[2] > 0 && r[3] > 0) {
            found = 1;
            if (rect) { rect->left = r[0]; rect->top = r[1]; rect->right = r[0] + r[2]; rect->bottom = r[1] + r[3]; }
        }
    }
    mono_threads_exit_gc_unsafe_region(cookie, &stack);
    if (!window) errno = 1400;  /* ERROR_INVALID_WINDOW_HANDLE */
    return found;
}

/* ---- kernel32 ----------------------------------------------------------------------------- */

/* Opens through System.IO.MonoIO.Open, which opens folders too (it adds backup semantics for a
 * directory itself). As on Windows, a folder needs FILE_FLAG_BACKUP_SEMANTICS. Mono cannot open
 * a symbolic link itself, so with FILE_FLAG_OPEN_REPARSE_POINT a link is refused with
 * ERROR_CANT_ACCESS_FILE instead of being followed; the path is checked again after opening. */
intptr_t CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security,
                     DWORD disposition, DWORD flags, void *template_file)
{
    static MonoMethod *open, *close;
    struct stat before, opened, after;
    char *path = path_of(name);
    intptr_t handle = INVALID_HANDLE_VALUE;
    int32_t error = 0;
    void *stack, *cookie;
    (void)security; (void)template_file;
    if (!path) return INVALID_HANDLE_VALUE;
    if (disposition < 1 || disposition > 5) { free(path); fail(87); return INVALID_HANDLE_VALUE; }
    if (lstat(path, &before) == 0) {
        if ((flags & FLAG_OPEN_REPARSE_POINT) && S_ISLNK(before.st_mode)) error = 1920;
        else if (!(flags & FLAG_BACKUP_SEMANTICS) && S_ISDIR(before.st_mode)) error = 5;
        if (error) { free(path); fail(error); return INVALID_HANDLE_VALUE; }
    }
    int32_t mode = (int32_t)disposition;    /* CREATE_NEW..TRUNCATE_EXISTING = FileMode 1..5 */
    int write = (access & 0x50000006u) != 0, read = (access & 0x90000001u) != 0;
    int32_t file_access = write ? (read ? 3 : 2) : 1;
    int32_t file_share = (int32_t)(share & 7u);   /* FILE_SHARE_* = FileShare Read|Write|Delete */
    int32_t options = (int32_t)(flags & 0x9C000000u); /* write-through, delete-on-close, scan hints */
    cookie = mono_threads_enter_gc_unsafe_region(&stack);
    attach();
    if (!open) open = monoio("System.IO.MonoIO:Open(string,System.IO.FileMode,System.IO.FileAccess,"
                             "System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)");
    if (!close) close = monoio("System.IO.MonoIO:Close(intptr,System.IO.MonoIOError&)");
    size_t length = 0;
    while (name[length]) length++;
    void *args[6] = { mono_string_new_utf16(mono_domain_get(), name, (int32_t)length),
                      &mode, &file_access, &file_share, &options, &error };
    MonoObject *result = invoke(open, NULL, args);
    if (!result) error = error ? error : 31;
    else if ((handle = *(intptr_t *)mono_object_unbox(result)) == INVALID_HANDLE_VALUE) error = error ? error : 31;
    else if ((flags & FLAG_OPEN_REPARSE_POINT)
             && (fstat((int)handle, &opened) || lstat(path, &after) || S_ISLNK(after.st_mode)
                 || opened.st_dev != after.st_dev || opened.st_ino != after.st_ino)) {
        int32_t ignored;
        void *close_args[2] = { &handle, &ignored };
        invoke(close, NULL, close_args);    /* swapped for a link while opening */
        handle = INVALID_HANDLE_VALUE;
        error = 1920;
    }
    mono_threads_exit_gc_unsafe_region(cookie, &stack);
    free(path);
    if (handle == INVALID_HANDLE_VALUE) fail(error);
    return handle;
}

DWORD GetFileAttributesW(const WCHAR *name)
{
    struct stat s;
    char *path = path_of(name);
    DWORD result = INVALID_FILE_ATTRIBUTES;
    if (!path) return result;
    if (lstat(path, &s) == 0) result = attributes_of(path, &s);
    else fail(win32_error(errno, path));
    free(path);
    return result;
}

/* Linux has no short names, so the long form of an existing path is the path as given
 * (Windows does not resolve links here either). Returns the length, or the size needed. */
DWORD GetLongPathNameW(const WCHAR *name, WCHAR *buffer, DWORD capacity)
{
    struct stat s;
    char *path = path_of(name);
    DWORD length = 0;
    if (!path) return 0;
    if (lstat(path, &s) != 0) { fail(win32_error(errno, path)); free(path); return 0; }
    free(path);
    while (name[length]) length++;
    if (!buffer || capacity <= length) return length + 1;
    memmove(buffer, name, (length + 1) * sizeof(WCHAR));
    return length;
}

/* Serial from st_dev, the same value GetFileInformationByHandle gives as the volume. Flags:
 * case-sensitive, case-preserving, Unicode names, hard links, symbolic links, read-only volume
 * when mounted so. FILE_PERSISTENT_ACLS is not reported: a Windows security descriptor is not
 * stored here (CreateDirectoryW only narrows the mode to 0700). */
BOOL GetVolumeInformationW(const WCHAR *root, WCHAR *volume_name, DWORD volume_name_size,
                           DWORD *serial, DWORD *max_component, DWORD *flags,
                           WCHAR *fs_name, DWORD fs_name_size)
{
    struct stat s;
    struct statvfs v;
    char *path = path_of(root);
    if (!path) return 0;
    if (stat(path, &s) || statvfs(path, &v)) { int e = win32_error(errno, path); free(path); return fail(e); }
    free(path);
    if (!S_ISDIR(s.st_mode)) return fail(267);  /* ERROR_DIRECTORY */
    if (volume_name && volume_name_size) volume_name[0] = 0;
    if (fs_name && fs_name_size) fs_name[0] = 0;
    if (serial) *serial = volume_serial(s.st_dev);
    if (max_component) *max_component = (DWORD)v.f_namemax;
    if (flags) *flags = 0x1 | 0x2 | 0x4 | 0x80 | 0x00400000 | ((v.f_flag & ST_RDONLY) ? 0x00080000 : 0);
    return 1;
}

/* mkdir. A given security descriptor (the program passes a private owner+SYSTEM one) is not
 * translated; the folder is made 0700 instead, the closest POSIX form of a private ACL. */
BOOL CreateDirectoryW(const WCHAR *name, SECURITY_ATTRIBUTES *security)
{
    char *path = path_of(name);
    int e = 0;
    if (!path) return 0;
    if (mkdir(path, security && security->descriptor ? 0700 : 0777) != 0) e = win32_error(errno, path);
    free(path);
    return e ? fail(e) : 1;
}

/* Under Mono 6.8 a file handle (FileStream.SafeFileHandle, or CreateFileW above) is the file
 * descriptor itself, so this is fstat: st_dev is the volume, st_ino the file index. */
BOOL GetFileInformationByHandle(intptr_t handle, BY_HANDLE_FILE_INFORMATION *info)
{
    struct stat s;
    if (!info) return fail(87);
    if (handle < 0 || handle > INT32_MAX) return fail(6);
    if (fstat((int)handle, &s) != 0) return fail(win32_error(errno, NULL));
    memset(info, 0, sizeof *info);
    info->attributes = S_ISDIR(s.st_mode) ? ATTR_DIRECTORY : 0;
    if (!(s.st_mode & S_IWUSR)) info->attributes |= ATTR_READONLY;
    if (!info->attributes) info->attributes = ATTR_NORMAL;
    /* No birth time in struct stat: the older of change and modification time, as Mono does. */
    info->creation = filetime(s.st_ctim.tv_sec < s.st_mtim.tv_sec ? s.st_ctim : s.st_mtim);
    info->access = filetime(s.st_atim);
    info->write = filetime(s.st_mtim);
    info->volume = volume_serial(s.st_dev);
    info->size_high = (DWORD)((uint64_t)s.st_size >> 32);
    info->size_low = (DWORD)s.st_size;
    info->links = (DWORD)s.st_nlink;
    info->index_high = (DWORD)((uint64_t)s.st_ino >> 32);
    info->index_low = (DWORD)s.st_ino;
    return 1;
}
