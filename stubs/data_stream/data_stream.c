/* Replacement for Ixrinor's data_stream.dll, whose stream format is not known here: each write function
   appends one text line to the open file, its own name and then its arguments in order, separated by spaces;
   strings as given, booleans 0 or 1, numbers with %.17g, arrays in full. Each answers 1, or 0 when no file is open. */
#include <stdio.h>

static FILE *out;

#define BEGIN if (!out) return 0; fputs(__func__, out)
#define END fputc('\n', out); return 1

static void s(const char *value) { fprintf(out, " %s", value); }
static void i(int value) { fprintf(out, " %d", value); }
static void b(int value) { fprintf(out, " %d", value != 0); }
static void d(double value) { fprintf(out, " %.17g", value); }
static void a(const double *values, int count) { for (int k = 0; k < count; k++) d(values[k]); }

int openFile(const char *file)
{
    if (out) fclose(out);
    out = fopen(file, "w");
    return out != NULL;
}

int closeFile(void)
{
    if (!out) return 0;
    fclose(out);
    out = NULL;
    return 1;
}

int writeSurfacesCount(int type, int nfaces) { BEGIN; i(type); i(nfaces); END; }
int writeLoopsCount(int nloops) { BEGIN; i(nloops); END; }
int writeCoedgeCount(int ncoedges) { BEGIN; i(ncoedges); END; }
int writeCoedge(const char *curve_name, int rev) { BEGIN; s(curve_name); b(rev); END; }
int writeData(const char *name, const char *family, const char *id) { BEGIN; s(name); s(family); s(id); END; }
int writeVertexCount(int nvertex) { BEGIN; i(nvertex); END; }
int writeVertex(const char *name, const char *family, double x, double y, double z) { BEGIN; s(name); s(family); d(x); d(y); d(z); END; }
int writeSphere(double radius, const double *origin, const double *matrix) { BEGIN; d(radius); a(origin, 3); a(matrix, 16); END; }
int writeCone(double radius, const double *origin, const double *dir, double angle, const double *matrix) { BEGIN; d(radius); a(origin, 3); a(dir, 3); d(angle); a(matrix, 16); END; }
int writeCylinder(double radius, const double *origin, const double *dir, const double *matrix) { BEGIN; d(radius); a(origin, 3); a(dir, 3); a(matrix, 16); END; }
int writeTorus(double minorRadius, double majorRadius, const double *matrix) { BEGIN; d(minorRadius); d(majorRadius); a(matrix, 16); END; }

int writeCircle(const char *name, const char *family, const char *id, double radius, const double *origin, const double *matrix, const char *startPoint, const char *endPoint)
{
    BEGIN; s(name); s(family); s(id); d(radius); a(origin, 3); a(matrix, 16); s(startPoint); s(endPoint); END;
}

int writeArc(const char *name, const char *family, const char *id, double radius, const double *origin, const char *startPoint, const char *endPoint, const double *matrix)
{
    BEGIN; s(name); s(family); s(id); d(radius); a(origin, 3); s(startPoint); s(endPoint); a(matrix, 16); END;
}

int writeEllipse(const char *name, const char *family, const char *id, double minorRadius, double majorRadius, const double *origin, const double *matrix, const char *startPoint, const char *endPoint)
{
    BEGIN; s(name); s(family); s(id); d(minorRadius); d(majorRadius); a(origin, 3); a(matrix, 16); s(startPoint); s(endPoint); END;
}

int writeLine(const char *name, const char *family, const char *id, const char *startPoint, const char *endPoint)
{
    BEGIN; s(name); s(family); s(id); s(startPoint); s(endPoint); END;
}

int writeNurbsCurve(const char *name, const char *family, const char *id, int nCntrlPts, int order, int nKnots, int rational,
                    const double *knots, const double *control_points, const double *weights, const char *startPoint, const char *endPoint)
{
    BEGIN; s(name); s(family); s(id); i(nCntrlPts); i(order); i(nKnots); b(rational);
    a(knots, nKnots); a(control_points, 3 * nCntrlPts); a(weights, nCntrlPts); s(startPoint); s(endPoint); END;
}

int writeSurface(int nuPts, int nvPts, int uOrder, int vOrder, int nuKnots, int nvKnots, int IsRational,
                 const double *uKnots, const double *vKnots, const double *control_points, const double *weights)
{
    BEGIN; i(nuPts); i(nvPts); i(uOrder); i(vOrder); i(nuKnots); i(nvKnots); b(IsRational);
    a(uKnots, nuKnots); a(vKnots, nvKnots); a(control_points, 3 * nuPts * nvPts); a(weights, nuPts * nvPts); END;
}

int writePlane(const double *vertices) { BEGIN; a(vertices, 12); END; }
int writeBasicSet(const char *name, int color) { BEGIN; s(name); i(color); END; }
int writeShellsCount(int nshells) { BEGIN; i(nshells); END; }
int writeCofacesCount(const char *name, const char *family, int ncofaces) { BEGIN; s(name); s(family); i(ncofaces); END; }
int writeCoface(const char *face_name, int rev) { BEGIN; s(face_name); b(rev); END; }
int writeLumpsCount(int nlumps) { BEGIN; i(nlumps); END; }
int writeShellCount(const char *name, const char *family, int nshells) { BEGIN; s(name); s(family); i(nshells); END; }
int writeShell(const char *shell_name, int rev) { BEGIN; s(shell_name); b(rev); END; }
int writeLumpCount(const char *name, const char *family, int nlumps) { BEGIN; s(name); s(family); i(nlumps); END; }
int writeLump(const char *lump_name, int rev) { BEGIN; s(lump_name); b(rev); END; }
int writeSolidCount(int nsolids) { BEGIN; i(nsolids); END; }
int writeMeshParams(double diag) { BEGIN; d(diag); END; }

int writeModelParams(const char *units, const char *author, const char *created, const char *notes, double scale, double tolerance, double model_size)
{
    BEGIN; s(units); s(author); s(created); s(notes); d(scale); d(tolerance); d(model_size); END;
}
