/*
 * Stand-in for vdgl, the VectorDraw renderer's native module: only its "Open" export, an ASCII PLY reader that
 * hands every vertex and face property to vdxFcnv's callbacks (ConversionUtilities.PLY). No rendering.
 * Written from what vdxFcnv calls; not the maker's code. See README.md and shared STANDINS.md section 3.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*propcb)(int slot, double value, int remaining, int *cancel);
typedef void (*headercb)(int vertices, int faces);
typedef void (*imagecb)(const char *filename);

#define MAXPROPS 32

struct property
{
    char name[64];
    int list;
};

struct element
{
    char name[64];
    long count;
    int nprops;
    struct property props[MAXPROPS];
};

static int vertex_slot(const char *name)
{
    static const char *names[] = { "x", "y", "z", "red", "green", "blue", "alpha" };
    for (int i = 0; i < 7; i++)
        if (strcmp(name, names[i]) == 0)
            return i;
    return -1;
}

static char *read_all(const char *filename)
{
    FILE *f = fopen(filename, "rb");
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = malloc(n + 1);
    if (text != NULL && fread(text, 1, n, f) == (size_t)n)
        text[n] = 0;
    else
    {
        free(text);
        text = NULL;
    }
    fclose(f);
    return text;
}

/* Reads the header into elements; answers the number of elements, or -1 for a file that is not an ASCII PLY. */
static int read_header(char **cursor, struct element *elements, int maxelements)
{
    int nelements = 0;
    int first = 1;
    char *line;
    while ((line = strsep(cursor, "\n")) != NULL)
    {
        char word[64], type[64], name[64];
        line[strcspn(line, "\r")] = 0;
        if (first)
        {
            if (strcmp(line, "ply") != 0)
                return -1;
            first = 0;
        }
        else if (strncmp(line, "format", 6) == 0)
        {
            if (sscanf(line, "format %63s", word) != 1 || strcmp(word, "ascii") != 0)
                return -1;
        }
        else if (strncmp(line, "element", 7) == 0 && nelements < maxelements)
        {
            struct element *e = &elements[nelements++];
            memset(e, 0, sizeof(*e));
            if (sscanf(line, "element %63s %ld", e->name, &e->count) != 2)
                return -1;
        }
        else if (strncmp(line, "property", 8) == 0 && nelements > 0)
        {
            struct element *e = &elements[nelements - 1];
            if (e->nprops == MAXPROPS)
                return -1;
            struct property *p = &e->props[e->nprops++];
            p->list = sscanf(line, "property list %63s %63s %63s", word, type, name) == 3;
            if (p->list)
                strcpy(p->name, name);
            else if (sscanf(line, "property %63s %63s", type, p->name) != 2)
                return -1;
        }
        else if (strcmp(line, "end_header") == 0)
            return nelements;
    }
    return -1;
}

static int next_number(char **cursor, double *value)
{
    char *word;
    while ((word = strsep(cursor, " \t\r\n")) != NULL)
    {
        if (*word == 0)
            continue;
        char *end;
        *value = strtod(word, &end);
        return *end == 0;
    }
    return 0;
}

int Open(const char *filename, propcb vertexcb, propcb facecb, headercb header, imagecb addimage, propcb texturecb, propcb textureidcb)
{
    (void)addimage; /* vdxFcnv declares its string as AnsiBStr, which Mono cannot marshal from native code */
    char *text = read_all(filename);
    if (text == NULL)
        return 0;
    char *cursor = text;
    struct element elements[8];
    int nelements = read_header(&cursor, elements, 8);
    int ok = nelements > 0;
    int cancel = 0;
    if (ok)
    {
        long vertices = 0, faces = 0;
        for (int i = 0; i < nelements; i++)
        {
            if (strcmp(elements[i].name, "vertex") == 0)
                vertices = elements[i].count;
            else if (strcmp(elements[i].name, "face") == 0)
                faces = elements[i].count;
        }
        header((int)vertices, (int)faces);
    }
    for (int i = 0; ok && cancel == 0 && i < nelements; i++)
    {
        struct element *e = &elements[i];
        int isvertex = strcmp(e->name, "vertex") == 0;
        int isface = strcmp(e->name, "face") == 0;
        for (long item = 0; ok && cancel == 0 && item < e->count; item++)
        {
            for (int k = 0; ok && cancel == 0 && k < e->nprops; k++)
            {
                struct property *p = &e->props[k];
                double value, count = 1;
                if (p->list && (ok = next_number(&cursor, &count)) == 0)
                    break;
                propcb target = NULL;
                int slot = -1;
                if (isvertex)
                {
                    target = vertexcb;
                    slot = p->list ? -1 : vertex_slot(p->name);
                }
                else if (isface && p->list && (strcmp(p->name, "vertex_indices") == 0 || strcmp(p->name, "vertex_index") == 0))
                    target = facecb;
                else if (isface && p->list && strcmp(p->name, "texcoord") == 0)
                    target = texturecb;
                else if (isface && p->list == 0 && strcmp(p->name, "texnumber") == 0)
                    target = textureidcb;
                for (int n = 0; n < (int)count; n++)
                {
                    if ((ok = next_number(&cursor, &value)) == 0)
                        break;
                    if (target == NULL)
                        continue;
                    if (isvertex)
                        target(slot, value, e->nprops - 1 - k, &cancel);
                    else if (p->list)
                        target(n, value, (int)count - 1 - n, &cancel);
                    else
                        target(0, value, 0, &cancel);
                }
            }
        }
    }
    free(text);
    return ok && cancel == 0;
}
