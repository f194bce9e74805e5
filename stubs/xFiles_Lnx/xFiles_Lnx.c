/*
 * Stand-in for xFiles_Lnx, the native converter library behind vdxFcnv's Linux path. The drawing formats that no
 * package reads or writes (DWG, DGN, DWF, STEP, SKP) are held as the DXF text that the host writes. Convert hands a
 * PDF page to pstoedit (Ghostscript), DAE to libassimp and SVG to cairo; the other PDF exports go through
 * poppler-glib (cairo) and PDF permissions through libqpdf.
 * Written from what vdxFcnv calls; not the maker's code. See README.md and shared STANDINS.md section 2.
 */
#include <ctype.h>
#include <fcntl.h>
#include <limits.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <spawn.h>
#include <sys/wait.h>
#include <assimp/cexport.h>
#include <assimp/cimport.h>
#include <assimp/postprocess.h>
#include <assimp/scene.h>
#include <cairo.h>
#include <cairo-svg.h>
#include <poppler.h>
#include <qpdf/qpdf-c.h>

extern char **environ;

typedef void (*progress_fn)(int percent, const char *job);
typedef char *(*findfile_fn)(const char *file);

int loaded(void)
{
    return 1;
}

void FreeMemory(void *p)
{
    free(p);
}

/* ---- buffers ---- */

struct buffer
{
    unsigned char *data;
    size_t size;
    size_t capacity;
};

static void put(struct buffer *b, const void *data, size_t n)
{
    if (b->size + n > b->capacity)
    {
        b->capacity = (b->size + n) * 2 + 64;
        b->data = realloc(b->data, b->capacity);
    }
    memcpy(b->data + b->size, data, n);
    b->size += n;
}

static void put_text(struct buffer *b, const char *text)
{
    put(b, text, strlen(text));
}

static void *hand_over(struct buffer *b, int *size)
{
    *size = (int)b->size;
    return b->data;
}

static char *read_file(const char *filename, size_t *size)
{
    FILE *f = fopen(filename, "rb");
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *data = malloc(n + 1);
    if (fread(data, 1, n, f) != (size_t)n)
    {
        free(data);
        data = NULL;
    }
    else
    {
        data[n] = 0;
        *size = n;
    }
    fclose(f);
    return data;
}

/* ---- DXF text ---- */

/* The next group of DXF text: its code and its value, trimmed in place; 0 at the end. */
static int next_group(char **cursor, int *code, char **value)
{
    char *line = strsep(cursor, "\n");
    char *text = strsep(cursor, "\n");
    if (line == NULL || text == NULL)
        return 0;
    *code = atoi(line);
    text[strcspn(text, "\r")] = 0;
    while (*text == ' ')
        text++;
    *value = text;
    return 1;
}

static int is_dxf_text(const char *data)
{
    while (*data == ' ' || *data == '\r' || *data == '\n')
        data++;
    if (*data != '0')
        return 0;
    data++;
    while (*data == ' ' || *data == '\r' || *data == '\n')
        data++;
    return strncmp(data, "SECTION", 7) == 0;
}

static int has_extension(const char *filename, const char *extension)
{
    size_t n = strlen(filename), e = strlen(extension);
    return n > e && strcasecmp(filename + n - e, extension) == 0;
}

int GetThumbnailImage(const char *filename, unsigned char **bytes)
{
    size_t size;
    *bytes = NULL;
    char *text = read_file(filename, &size);
    if (text == NULL)
        return 0;
    struct buffer image = { 0 };
    char *cursor = text, *value;
    int code, section = 0, expected = 0;
    while (next_group(&cursor, &code, &value))
    {
        if (code == 2 && strcmp(value, "THUMBNAILIMAGE") == 0)
            section = 1;
        else if (code == 0 && strcmp(value, "ENDSEC") == 0 && section)
            break;
        else if (section && code == 90)
            expected = atoi(value);
        else if (section && code == 310)
        {
            for (char *hex = value; isxdigit((unsigned char)hex[0]) && isxdigit((unsigned char)hex[1]); hex += 2)
            {
                char pair[3] = { hex[0], hex[1], 0 };
                unsigned char byte = (unsigned char)strtol(pair, NULL, 16);
                put(&image, &byte, 1);
            }
        }
    }
    free(text);
    if (image.size == 0 || (expected > 0 && (size_t)expected != image.size))
    {
        free(image.data);
        return 0;
    }
    int n;
    *bytes = hand_over(&image, &n);
    return n;
}

/* ---- PDF ---- */

/*
 * Opens a PDF; when it asks for a password, asks findfile for "*PASSWORD?file" and tries once more with the answer,
 * which goes to used when that is not NULL.
 */
static PopplerDocument *open_pdf(const char *filename, findfile_fn findfile, char **used)
{
    char path[PATH_MAX];
    if (realpath(filename, path) == NULL)
        return NULL;
    gchar *uri = g_filename_to_uri(path, NULL, NULL);
    GError *error = NULL;
    PopplerDocument *document = poppler_document_new_from_file(uri, NULL, &error);
    if (document == NULL && error != NULL && error->domain == POPPLER_ERROR && error->code == POPPLER_ERROR_ENCRYPTED && findfile != NULL)
    {
        char *request = malloc(strlen(filename) + 16);
        sprintf(request, "*PASSWORD?%s", filename);
        char *password = findfile(request);
        free(request);
        if (password != NULL && password[0] != 0)
            document = poppler_document_new_from_file(uri, password, NULL);
        if (document != NULL && used != NULL)
            *used = password;
        else
            free(password);
    }
    if (error != NULL)
        g_error_free(error);
    g_free(uri);
    return document;
}

int PDF_GetPageCount(const char *filename, progress_fn progress, findfile_fn findfile)
{
    (void)progress;
    PopplerDocument *document = open_pdf(filename, findfile, NULL);
    if (document == NULL)
        return -1;
    int pages = poppler_document_get_n_pages(document);
    g_object_unref(document);
    return pages;
}

static PopplerPage *open_page(const char *filename, int index, findfile_fn findfile)
{
    PopplerDocument *document = open_pdf(filename, findfile, NULL);
    if (document == NULL)
        return NULL;
    PopplerPage *page = poppler_document_get_page(document, index < 0 ? 0 : index);
    g_object_unref(document);
    return page;
}

int PDF_GetPageSizeByIndex(const char *filename, int index, double *width, double *height, progress_fn progress, findfile_fn findfile)
{
    (void)progress;
    PopplerPage *page = open_page(filename, index, findfile);
    if (page == NULL)
        return 1;
    poppler_page_get_size(page, width, height);
    g_object_unref(page);
    return 0;
}

int PDF_RenderPageToBitmap(const char *filename, int index, int width, int height, unsigned char *scan0, int stride, progress_fn progress, findfile_fn findfile)
{
    (void)progress;
    PopplerPage *page = open_page(filename, index, findfile);
    if (page == NULL)
        return 1;
    double pw, ph;
    poppler_page_get_size(page, &pw, &ph);
    cairo_surface_t *surface = cairo_image_surface_create(CAIRO_FORMAT_RGB24, width, height);
    cairo_t *cr = cairo_create(surface);
    cairo_set_source_rgb(cr, 1, 1, 1);
    cairo_paint(cr);
    cairo_scale(cr, width / pw, height / ph);
    poppler_page_render(page, cr);
    cairo_destroy(cr);
    cairo_surface_flush(surface);
    unsigned char *pixels = cairo_image_surface_get_data(surface);
    int source_stride = cairo_image_surface_get_stride(surface);
    for (int y = 0; y < height; y++)
    {
        for (int x = 0; x < width; x++)
        {
            uint32_t pixel = *(uint32_t *)(pixels + y * source_stride + x * 4);
            unsigned char *target = scan0 + y * stride + x * 3;
            target[0] = pixel & 0xff;
            target[1] = (pixel >> 8) & 0xff;
            target[2] = (pixel >> 16) & 0xff;
        }
    }
    cairo_surface_destroy(surface);
    g_object_unref(page);
    return 0;
}

/* ---- Convert ---- */

/* The LINEs and polyface edges of DXF text, as segments x1 y1 x2 y2, with their extents. */
struct segments
{
    struct buffer ends;
    double lo[2], hi[2];
};

static void put_segment(struct segments *s, double x1, double y1, double x2, double y2)
{
    double ends[4] = { x1, y1, x2, y2 };
    put(&s->ends, ends, sizeof ends);
    for (int k = 0; k < 4; k++)
    {
        s->lo[k % 2] = fmin(s->lo[k % 2], ends[k]);
        s->hi[k % 2] = fmax(s->hi[k % 2], ends[k]);
    }
}

/* Ends the entity read so far: a LINE is one segment, a polyface vertex is kept, a face record gives its edges. */
static void end_entity(struct segments *s, struct buffer *vertices, const char *type, const double *xy, int flags, const int *corners)
{
    if (strcmp(type, "LINE") == 0)
        put_segment(s, xy[0], xy[1], xy[2], xy[3]);
    else if (strcmp(type, "POLYLINE") == 0)
        vertices->size = 0;
    else if (strcmp(type, "VERTEX") == 0 && (flags & 64) == 64)
        put(vertices, xy, 2 * sizeof(double));
    else if (strcmp(type, "VERTEX") == 0 && (flags & 128) == 128)
    {
        const double *points = (const double *)vertices->data;
        int count = (int)(vertices->size / (2 * sizeof(double))), used[4], n = 0;
        for (int k = 0; k < 4; k++)
        {
            int index = abs(corners[k]);
            if (index > 0 && index <= count)
                used[n++] = index - 1;
        }
        for (int k = 0; k < n && n > 1; k++)
        {
            const double *a = points + 2 * used[k], *b = points + 2 * used[(k + 1) % n];
            put_segment(s, a[0], a[1], b[0], b[1]);
        }
    }
}

static void read_segments(char *text, struct segments *s)
{
    struct buffer vertices = { 0 };
    char type[32] = "";
    double xy[4] = { 0 };
    int corners[4] = { 0 }, flags = 0, code;
    char *cursor = text, *value;
    s->lo[0] = s->lo[1] = HUGE_VAL;
    s->hi[0] = s->hi[1] = -HUGE_VAL;
    while (next_group(&cursor, &code, &value))
    {
        if (code == 0)
        {
            end_entity(s, &vertices, type, xy, flags, corners);
            snprintf(type, sizeof type, "%s", value);
            memset(xy, 0, sizeof xy);
            memset(corners, 0, sizeof corners);
            flags = 0;
        }
        else if (code == 10 || code == 20 || code == 11 || code == 21)
            xy[(code % 10) * 2 + code / 10 - 1] = atof(value);
        else if (code == 70)
            flags = atoi(value);
        else if (code >= 71 && code <= 74)
            corners[code - 71] = atoi(value);
    }
    free(vertices.data);
}

/* Draws the segments of DXF text through cairo's SVG surface: the extents are the page, y upward. */
static int dxf_to_svg(char *text, const char *dest)
{
    struct segments s = { 0 };
    read_segments(text, &s);
    int count = (int)(s.ends.size / (4 * sizeof(double)));
    if (count == 0)
        s.lo[0] = s.lo[1] = s.hi[0] = s.hi[1] = 0;
    double width = fmax(s.hi[0] - s.lo[0], 1), height = fmax(s.hi[1] - s.lo[1], 1);
    cairo_surface_t *surface = cairo_svg_surface_create(dest, width, height);
    cairo_t *cr = cairo_create(surface);
    cairo_translate(cr, -s.lo[0], s.lo[1] + height);
    cairo_scale(cr, 1, -1);
    cairo_set_line_width(cr, fmax(width, height) / 200);
    const double *ends = (const double *)s.ends.data;
    for (int i = 0; i < count; i++, ends += 4)
    {
        cairo_move_to(cr, ends[0], ends[1]);
        cairo_line_to(cr, ends[2], ends[3]);
    }
    cairo_stroke(cr);
    cairo_destroy(cr);
    cairo_surface_finish(surface);
    int result = cairo_surface_status(surface) != CAIRO_STATUS_SUCCESS;
    cairo_surface_destroy(surface);
    free(s.ends.data);
    return result;
}

/* The face records of a face of n corners: one for a triangle or a quad, a fan of triangles for more, none for fewer. */
static unsigned face_records(unsigned n)
{
    return n == 4 ? 1 : n < 3 ? 0 : n - 2;
}

/* Reads a .dae through libassimp into DXF text: one polyface POLYLINE a mesh, Z up, larger faces as fans. */
static int dae_to_dxf(const char *source, const char *dest)
{
    const struct aiScene *scene = aiImportFile(source, aiProcess_PreTransformVertices);
    FILE *f;
    if (scene == NULL || scene->mNumMeshes == 0 || (f = fopen(dest, "w")) == NULL)
    {
        aiReleaseImport(scene);
        return 1;
    }
    fputs("0\nSECTION\n2\nENTITIES\n", f);
    for (unsigned m = 0; m < scene->mNumMeshes; m++)
    {
        const struct aiMesh *mesh = scene->mMeshes[m];
        unsigned faces = 0;
        for (unsigned i = 0; i < mesh->mNumFaces; i++)
            faces += face_records(mesh->mFaces[i].mNumIndices);
        fprintf(f, "0\nPOLYLINE\n8\n0\n66\n1\n70\n64\n71\n%u\n72\n%u\n", mesh->mNumVertices, faces);
        for (unsigned v = 0; v < mesh->mNumVertices; v++)
        {
            const struct aiVector3D *p = &mesh->mVertices[v];
            fprintf(f, "0\nVERTEX\n8\n0\n10\n%.17g\n20\n%.17g\n30\n%.17g\n70\n192\n", p->x, -p->z + 0.0, p->y);
        }
        for (unsigned i = 0; i < mesh->mNumFaces; i++)
        {
            const unsigned *index = mesh->mFaces[i].mIndices, n = mesh->mFaces[i].mNumIndices;
            for (unsigned k = 1; k <= face_records(n); k++)
                fprintf(f, "0\nVERTEX\n8\n0\n10\n0\n20\n0\n30\n0\n70\n128\n71\n%u\n72\n%u\n73\n%u\n74\n%u\n", index[0] + 1, index[k] + 1,
                    index[k + 1] + 1, n == 4 ? index[3] + 1 : 0);
        }
        fputs("0\nSEQEND\n", f);
    }
    fputs("0\nENDSEC\n0\nEOF\n", f);
    aiReleaseImport(scene);
    return fclose(f) != 0;
}

/* Runs pstoedit on page pageindex of a PDF, with the password that findfile gave when the PDF asked for one. */
static int pdf_to_dxf(const char *source, const char *dest, findfile_fn findfile, int pageindex)
{
    char *password = NULL;
    PopplerDocument *document = open_pdf(source, findfile, &password);
    if (document == NULL)
        return 1;
    int page = (pageindex < 0 ? 0 : pageindex) + 1, pages = poppler_document_get_n_pages(document);
    g_object_unref(document);
    int result = 1;
    if (page <= pages)
    {
        char number[16], psarg[PATH_MAX] = "-dNEWPDF=false";
        snprintf(number, sizeof number, "%d", page);
        if (password != NULL)
            snprintf(psarg, sizeof psarg, "-dNEWPDF=false -sPDFPassword=%s", password);
        char *const argv[] = { "pstoedit", "-q", "-page", number, "-xscale", "72", "-yscale", "72", "-psarg", psarg,
            "-f", "dxf:-polyaslines", (char *)source, (char *)dest, NULL };
        posix_spawn_file_actions_t actions;
        posix_spawn_file_actions_init(&actions);
        posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
        posix_spawn_file_actions_addopen(&actions, 2, "/dev/null", O_WRONLY, 0);
        pid_t pid;
        int status;
        remove(dest);
        if (posix_spawnp(&pid, "pstoedit", &actions, NULL, argv, environ) == 0 && waitpid(pid, &status, 0) == pid)
        {
            size_t size;
            char *data = read_file(dest, &size);
            result = data == NULL || is_dxf_text(data) == 0;
            free(data);
        }
        posix_spawn_file_actions_destroy(&actions);
    }
    free(password);
    return result;
}

/*
 * A .pdf page goes through pstoedit and a .dae through libassimp, each to DXF text. Any other source must be DXF
 * text: to a .dae it goes through libassimp, to a .svg it is drawn through cairo, else it is copied.
 */
int Convert(const char *source, const char *dest, const char *version, progress_fn progress, findfile_fn findfile, int pageindex)
{
    (void)version;
    progress(0, "Converting");
    int result = 1;
    if (has_extension(source, ".pdf"))
        result = pdf_to_dxf(source, dest, findfile, pageindex);
    else if (has_extension(source, ".dae"))
        result = dae_to_dxf(source, dest);
    else
    {
        size_t size;
        char *data = read_file(source, &size);
        FILE *f;
        if (data == NULL || is_dxf_text(data) == 0)
            result = 1;
        else if (has_extension(dest, ".dae"))
        {
            const struct aiScene *scene = aiImportFile(source, 0);
            result = scene == NULL || aiExportScene(scene, "collada", dest, 0) != aiReturn_SUCCESS;
            aiReleaseImport(scene);
        }
        else if (has_extension(dest, ".svg"))
            result = dxf_to_svg(data, dest);
        else if ((f = fopen(dest, "wb")) != NULL)
        {
            fwrite(data, 1, size, f);
            result = fclose(f) != 0;
        }
        free(data);
    }
    if (result == 0)
        progress(100, "Converting");
    return result;
}

/* ---- PDF permissions ---- */

int SetPdfPermissions(const char *pdf, int n, int version, const char *owner, const char *user, int flags, unsigned char **out, int *outn)
{
    *out = NULL;
    *outn = 0;
    qpdf_data q = qpdf_init();
    qpdf_silence_errors(q);
    int result = 1;
    if ((qpdf_read_memory(q, "pdf", pdf, n, NULL) & QPDF_ERRORS) == 0 && (qpdf_init_write_memory(q) & QPDF_ERRORS) == 0)
    {
        QPDF_BOOL print = (flags & 4) != 0, modify = (flags & 8) != 0, copy = (flags & 16) != 0, annotate = (flags & 32) != 0;
        enum qpdf_r3_print_e printing = print ? qpdf_r3p_full : qpdf_r3p_none;
        if (version >= 6)
            qpdf_set_r6_encryption_parameters2(q, user, owner, copy, copy, modify, annotate, annotate, modify, printing, QPDF_TRUE);
        else
            qpdf_set_r4_encryption_parameters_insecure(q, user, owner, copy, copy, modify, annotate, annotate, modify, printing, QPDF_TRUE, QPDF_TRUE);
        if ((qpdf_write(q) & QPDF_ERRORS) == 0)
        {
            *outn = (int)qpdf_get_buffer_length(q);
            *out = malloc(*outn);
            memcpy(*out, qpdf_get_buffer(q), *outn);
            result = 0;
        }
    }
    qpdf_cleanup(&q);
    return result;
}

/* ---- MText and RTF ---- */

void *MtextContentsToRtf(const char *text, int *size)
{
    struct buffer rtf = { 0 };
    put_text(&rtf, "{\\rtf1\\ansi ");
    for (const char *c = text; *c; c++)
    {
        if (c[0] == '\\' && c[1] == 'P')
            put_text(&rtf, "\\par ");
        else if (c[0] == '\\' && c[1] == 'L')
            put_text(&rtf, "\\ul ");
        else if (c[0] == '\\' && c[1] == 'l')
            put_text(&rtf, "\\ulnone ");
        else if (c[0] == '\\' && c[1] != 0)
            put(&rtf, c, 2);
        else
        {
            put(&rtf, c, 1);
            continue;
        }
        c++;
    }
    put_text(&rtf, "}");
    return hand_over(&rtf, size);
}

void *RtfToMtextContents(const char *rtf, int *size)
{
    struct buffer mtext = { 0 };
    int depth = 0;
    for (const char *c = rtf; *c; c++)
    {
        if (*c == '{')
        {
            if (strncmp(c, "{\\fonttbl", 9) == 0 || strncmp(c, "{\\colortbl", 10) == 0)
            {
                int skip = 0;
                do
                {
                    if (*c == '\\' && c[1] != 0)
                        c++;
                    else if (*c == '{')
                        skip++;
                    else if (*c == '}')
                        skip--;
                } while (skip > 0 && *++c);
                if (*c == 0)
                    break;
            }
            else if (depth++ > 0)
                put(&mtext, c, 1);
        }
        else if (*c == '}')
        {
            if (--depth > 0)
                put(&mtext, c, 1);
        }
        else if (*c == '\\' && (c[1] == '{' || c[1] == '}' || c[1] == '\\'))
            put(&mtext, c++, 2);
        else if (*c == '\\' && isalpha((unsigned char)c[1]))
        {
            const char *word = ++c;
            while (isalpha((unsigned char)c[1]))
                c++;
            size_t n = c - word + 1;
            const char *digits = c + 1;
            if (c[1] == '-')
                c++;
            while (isdigit((unsigned char)c[1]))
                c++;
            if (c[1] == ' ')
                c++;
            if (n == 3 && strncmp(word, "par", 3) == 0)
                put_text(&mtext, "\\P");
            else if (n == 2 && strncmp(word, "ul", 2) == 0 && *digits != '0')
                put_text(&mtext, "\\L");
            else if ((n == 6 && strncmp(word, "ulnone", 6) == 0) || (n == 2 && strncmp(word, "ul", 2) == 0))
                put_text(&mtext, "\\l");
        }
        else if (*c == '\\' && c[1] != 0)
            c++;
        else if (*c != '\r' && *c != '\n')
            put(&mtext, c, 1);
    }
    return hand_over(&mtext, size);
}

/* ---- Proxy graphics: int32 total size, int32 command count; per command int32 size, int32 type, its data ---- */

static void put_int(struct buffer *b, int value)
{
    put(b, &value, 4);
}

/* A polyline command (type 6): int32 point count, three doubles a point. */
static void put_polyline(struct buffer *b, const double *points, int count)
{
    put_int(b, 12 + count * 24);
    put_int(b, 6);
    put_int(b, count);
    put(b, points, count * 24);
}

static void *finish_proxy(struct buffer *commands, int count, int *size)
{
    struct buffer proxy = { 0 };
    put_int(&proxy, 8 + (int)commands->size);
    put_int(&proxy, count);
    put(&proxy, commands->data, commands->size);
    free(commands->data);
    return hand_over(&proxy, size);
}

/* The 12 edges of the box around the SAT's point records, the last three numbers of each. */
void *ACISDataToProxy(const unsigned char *sat, int n, int *size)
{
    char *text = malloc(n + 1);
    memcpy(text, sat, n);
    text[n] = 0;
    double lo[3] = { HUGE_VAL, HUGE_VAL, HUGE_VAL }, hi[3] = { -HUGE_VAL, -HUGE_VAL, -HUGE_VAL };
    int points = 0;
    char *cursor = text, *line;
    while ((line = strsep(&cursor, "\n")) != NULL)
    {
        char *word, *rest = line;
        double numbers[3];
        int count = 0, first = 1, ispoint = 0;
        while ((word = strsep(&rest, " \t\r")) != NULL)
        {
            if (*word == 0)
                continue;
            char *end;
            double value = strtod(word, &end);
            if (first && strcmp(word, "point") == 0)
                ispoint = 1;
            else if (first && *end == 0 && *word == '-')
                continue;
            else if (ispoint && *end == 0 && *word != '$')
            {
                numbers[0] = numbers[1];
                numbers[1] = numbers[2];
                numbers[2] = value;
                count++;
            }
            first = 0;
        }
        if (ispoint == 0 || count < 3)
            continue;
        points++;
        for (int k = 0; k < 3; k++)
        {
            lo[k] = fmin(lo[k], numbers[k]);
            hi[k] = fmax(hi[k], numbers[k]);
        }
    }
    free(text);
    *size = 0;
    if (points == 0)
        return NULL;
    struct buffer commands = { 0 };
    for (int a = 0; a < 8; a++)
    {
        for (int axis = 0; axis < 3; axis++)
        {
            int b = a | (1 << axis);
            if (b == a)
                continue;
            double edge[6];
            for (int k = 0; k < 3; k++)
            {
                edge[k] = (a >> k) & 1 ? hi[k] : lo[k];
                edge[3 + k] = (b >> k) & 1 ? hi[k] : lo[k];
            }
            put_polyline(&commands, edge, 2);
        }
    }
    return finish_proxy(&commands, 12, size);
}

/* The tolerance's frame: a closed rectangle from p along direction, in the plane of the normal. */
void *ToleranceDataToProxy(const char *text, double px, double py, double pz, double nx, double ny, double nz, double dx, double dy, double dz,
    int textcolour, double height, double scale, int linecolour, int *size)
{
    (void)textcolour;
    (void)linecolour;
    int characters = 0;
    for (const char *c = text; *c; c++)
        characters += ((unsigned char)*c & 0xc0) != 0x80;
    double length = characters * height * scale, tall = 2 * height * scale;
    double dl = sqrt(dx * dx + dy * dy + dz * dz);
    double u[3] = { dx / dl, dy / dl, dz / dl };
    double v[3] = { ny * u[2] - nz * u[1], nz * u[0] - nx * u[2], nx * u[1] - ny * u[0] };
    double vl = sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
    double p[3] = { px, py, pz }, frame[15];
    double along[5] = { 0, length, length, 0, 0 }, across[5] = { 0, 0, tall, tall, 0 };
    for (int i = 0; i < 5; i++)
        for (int k = 0; k < 3; k++)
            frame[i * 3 + k] = p[k] + along[i] * u[k] + across[i] * v[k] / vl;
    struct buffer commands = { 0 };
    put_polyline(&commands, frame, 5);
    return finish_proxy(&commands, 1, size);
}

/* ---- OLE: the doubles width and height, then the image bytes ---- */

int OleBytesFromImageBytes(const unsigned char *image, int n, double x, double y, double z, double width, double height, unsigned char **out, int *outn)
{
    (void)x;
    (void)y;
    (void)z;
    struct buffer ole = { 0 };
    put(&ole, &width, 8);
    put(&ole, &height, 8);
    put(&ole, image, n);
    *out = hand_over(&ole, outn);
    return 0;
}

int OleBytesToImageBytes(const unsigned char *ole, int n, double *width, double *height, unsigned char **image, int *imagen)
{
    if (n < 16)
        return -1;
    memcpy(width, ole, 8);
    memcpy(height, ole + 8, 8);
    *imagen = n - 16;
    *image = malloc(*imagen > 0 ? *imagen : 1);
    memcpy(*image, ole + 16, *imagen);
    static const unsigned char placeable[] = { 0xD7, 0xCD, 0xC6, 0x9A };
    return *imagen >= 4 && memcmp(*image, placeable, 4) == 0;
}
