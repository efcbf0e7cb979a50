/*
 * A stand-in for the real translation engine library (Bergamot), which cannot be had here. It is
 * not a translator: it swaps words one by one using the model folder's word list, so that
 * Belvoto's --translator mode has a library to load and call.
 *
 * The word list is the folder's model.<pair>.bin file, where <pair> is the folder's own name (as
 * Belvoto's model store names them, e.g. deen/model.deen.bin): plain UTF-8 lines "source<TAB>target",
 * the source word in lower case. Unknown words, numbers, spaces and punctuation are kept as they
 * are; a capital first letter stays capital in the translation.
 *
 * The functions Belvoto calls (strings are UTF-8, C calling convention):
 *   void* engine_load(const char* model_folder)        the folder's model, or NULL if it cannot be read
 *   char* engine_translate(void* model, const char* text)  the translation, or NULL on failure;
 *                                                       free it with engine_free_text
 *   void  engine_free_text(char* text)
 *   void  engine_unload(void* model)
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#include <windows.h>
#define ENGINE_API __declspec(dllexport)
#else
#define ENGINE_API __attribute__((visibility("default")))
#endif

typedef struct { char *source; char *target; } entry;
typedef struct { entry *entries; size_t count; char *data; } model;

/* Opens a UTF-8 path; Windows needs it as UTF-16 for folders with non-ASCII names. */
static FILE *open_utf8(const char *path)
{
#ifdef _WIN32
    wchar_t wide[4096];
    if (!MultiByteToWideChar(CP_UTF8, 0, path, -1, wide, 4096)) return NULL;
    return _wfopen(wide, L"rb");
#else
    return fopen(path, "rb");
#endif
}

ENGINE_API void *engine_load(const char *model_folder)
{
    /* The pair is the folder's last path component, with any trailing separator ignored. */
    size_t len = strlen(model_folder);
    while (len > 0 && (model_folder[len - 1] == '/' || model_folder[len - 1] == '\\')) len--;
    size_t start = len;
    while (start > 0 && model_folder[start - 1] != '/' && model_folder[start - 1] != '\\') start--;
    char *path = malloc(2 * len + 16);
    if (!path) return NULL;
    sprintf(path, "%.*s/model.%.*s.bin", (int)len, model_folder, (int)(len - start), model_folder + start);
    FILE *file = open_utf8(path);
    free(path);
    if (!file) return NULL;

    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    fseek(file, 0, SEEK_SET);
    model *m = calloc(1, sizeof(model));
    char *data = malloc((size_t)size + 1);
    if (!m || !data || fread(data, 1, (size_t)size, file) != (size_t)size) {
        fclose(file); free(m); free(data);
        return NULL;
    }
    fclose(file);
    data[size] = '\0';
    m->data = data;

    /* One entry per line that has a tab; the lines are cut in place. */
    size_t lines = 1;
    for (char *c = data; *c; c++) if (*c == '\n') lines++;
    m->entries = malloc(lines * sizeof(entry));
    if (!m->entries) { free(data); free(m); return NULL; }
    for (char *line = data; line && *line; ) {
        char *next = strchr(line, '\n');
        if (next) *next++ = '\0';
        size_t n = strlen(line);
        if (n > 0 && line[n - 1] == '\r') line[n - 1] = '\0';
        char *tab = strchr(line, '\t');
        if (tab) {
            *tab = '\0';
            m->entries[m->count].source = line;
            m->entries[m->count].target = tab + 1;
            m->count++;
        }
        line = next;
    }
    return m;
}

/* Letters, digits and any byte of a multi-byte UTF-8 character make up words. */
static int is_word_byte(unsigned char c)
{
    return c >= 0x80 || (c >= '0' && c <= '9') || ((c | 0x20) >= 'a' && (c | 0x20) <= 'z');
}

/* Whether the word starts with a capital: ASCII, or Latin-1 À to Þ (UTF-8 C3 80 to C3 9E, not ×). */
static int starts_upper(const unsigned char *w)
{
    return (w[0] >= 'A' && w[0] <= 'Z') || (w[0] == 0xC3 && w[1] >= 0x80 && w[1] <= 0x9E && w[1] != 0x97);
}

/* Lower-cases the same letters in place. */
static void to_lower(unsigned char *w)
{
    for (; *w; w++) {
        if (*w >= 'A' && *w <= 'Z') *w += 0x20;
        else if (w[0] == 0xC3 && w[1] >= 0x80 && w[1] <= 0x9E && w[1] != 0x97) { w[1] += 0x20; w++; }
    }
}

ENGINE_API char *engine_translate(void *handle, const char *text)
{
    model *m = handle;
    if (!m || !text) return NULL;
    size_t longest = 0;
    for (size_t i = 0; i < m->count; i++) {
        size_t n = strlen(m->entries[i].target);
        if (n > longest) longest = n;
    }
    /* Each word becomes at most the longest target plus its own length, so this always fits. */
    size_t len = strlen(text);
    char *out = malloc(len * (longest + 2) + 1);
    char *word = malloc(len + 1);
    if (!out || !word) { free(out); free(word); return NULL; }
    char *o = out;
    for (size_t i = 0; i < len; ) {
        if (!is_word_byte((unsigned char)text[i])) { *o++ = text[i++]; continue; }
        size_t j = i;
        while (j < len && is_word_byte((unsigned char)text[j])) j++;
        memcpy(word, text + i, j - i);
        word[j - i] = '\0';
        int upper = starts_upper((const unsigned char *)word);
        to_lower((unsigned char *)word);
        const char *found = NULL;
        for (size_t k = 0; k < m->count && !found; k++)
            if (strcmp(m->entries[k].source, word) == 0) found = m->entries[k].target;
        if (!found) {
            memcpy(o, text + i, j - i);
            o += j - i;
        } else {
            size_t n = strlen(found);
            memcpy(o, found, n);
            /* The same letters are raised: ASCII, or Latin-1 à to þ (C3 A0 to C3 BE, not ÷). */
            if (upper && n > 0 && o[0] >= 'a' && o[0] <= 'z') o[0] -= 0x20;
            else if (upper && n > 1 && (unsigned char)o[0] == 0xC3 && (unsigned char)o[1] >= 0xA0
                     && (unsigned char)o[1] <= 0xBE && (unsigned char)o[1] != 0xB7) o[1] -= 0x20;
            o += n;
        }
        i = j;
    }
    *o = '\0';
    free(word);
    return out;
}

ENGINE_API void engine_free_text(char *text)
{
    free(text);
}

ENGINE_API void engine_unload(void *handle)
{
    model *m = handle;
    if (!m) return;
    free(m->entries);
    free(m->data);
    free(m);
}
