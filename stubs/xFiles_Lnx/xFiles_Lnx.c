/*
 * Stand-in for xFiles_Lnx, the native converter library behind vdxFcnv's Linux path. The drawing formats that no
 * package reads (DWG, DGN, DWF, DAE, STEP, SVG) are held as the DXF text that the host writes; PDF pages are read
 * through poppler-glib (cairo) and PDF permissions set through libqpdf.
 * Written from what vdxFcnv calls; not the maker's code. See README.md and shared STANDINS.md section 2.
 */
#include <ctype.h>
#include <limits.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <cairo.h>
#include <poppler.h>
#include <qpdf/qpdf-c.h>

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

/* Opens a PDF; when it asks for a password, asks findfile for "*PASSWORD?file" and tries once more with the answer. */
static PopplerDocument *open_pdf(const char *filename, findfile_fn findfile)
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
    PopplerDocument *document = open_pdf(filename, findfile);
    if (document == NULL)
        return -1;
    int pages = poppler_document_get_n_pages(document);
    g_object_unref(document);
    return pages;
}

static PopplerPage *open_page(const char *filename, int index, findfile_fn findfile)
{
    PopplerDocument *document = open_pdf(filename, findfile);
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

static void put_line(FILE *f, double x1, double y1, double x2, double y2)
{
    fprintf(f, "0\nLINE\n8\n0\n10\n%.17g\n20\n%.17g\n30\n0\n11\n%.17g\n21\n%.17g\n31\n0\n", x1, y1, x2, y2);
}

/* A .pdf becomes the DXF of its page's outline, in points; any other source must be DXF text and is copied. */
int Convert(const char *source, const char *dest, const char *version, progress_fn progress, findfile_fn findfile, int pageindex)
{
    (void)version;
    progress(0, "Converting");
    size_t len = strlen(source);
    int result = 1;
    if (len > 4 && strcasecmp(source + len - 4, ".pdf") == 0)
    {
        double w, h;
        FILE *f;
        if (PDF_GetPageSizeByIndex(source, pageindex, &w, &h, progress, findfile) == 0 && (f = fopen(dest, "w")) != NULL)
        {
            fputs("0\nSECTION\n2\nENTITIES\n", f);
            put_line(f, 0, 0, w, 0);
            put_line(f, w, 0, w, h);
            put_line(f, w, h, 0, h);
            put_line(f, 0, h, 0, 0);
            fputs("0\nENDSEC\n0\nEOF\n", f);
            result = fclose(f) != 0;
        }
    }
    else
    {
        size_t size;
        char *data = read_file(source, &size);
        FILE *f;
        if (data != NULL && is_dxf_text(data) && (f = fopen(dest, "wb")) != NULL)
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
