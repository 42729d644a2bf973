/* Stand-in for the eye-tracking algorithm library opencvTmp\PromoTesterAlgo.dll: every call succeeds
 * (0, the code the callers test for); the tester looks at the screen centre with neutral emotions,
 * good image quality and a still head; heat map points, homography pairs and sessions are kept. */
#include <math.h>
#include <stdio.h>
#include <string.h>

#define MAXPOINTS 10000

static int screenW = 1920, screenH = 1080; /* until Initialize tells the screen size */
static int heatCount, heatX[MAXPOINTS], heatY[MAXPOINTS];
static int pairCount, measX[MAXPOINTS], measY[MAXPOINTS], expX[MAXPOINTS], expY[MAXPOINTS];
static double shiftX, shiftY; /* the homography found: a shift from measured to expected points */
static int sessions, calibPoints;

static void unixPath(char *dst, const char *src)
{
    snprintf(dst, 4096, "%s", src);
    for (char *p = dst; *p; p++) if (*p == '\\') *p = '/';
}

static void quality(double *imgQ, double *headMove, double *faceSize)
{
    *imgQ = 1.0;
    *headMove = 0.0;
    *faceSize = 1.0;
}

int addPointToHeatMap(int x, int y)
{
    if (heatCount < MAXPOINTS) {
        heatX[heatCount] = x;
        heatY[heatCount] = y;
        heatCount++;
    }
    return 0;
}

/* Gaze x, y and corrected x, y; quality, head movement, face size; seven emotion values. */
int analyzeImageEmo(void *img, int eyeGaze, int emotion, int toHeatMap, int *x, int *y, int *cx, int *cy,
                    int logErrors, double *imgQ, double *headMove, double *faceSize, double *e1, double *e2,
                    double *e3, double *e4, double *e5, double *e6, double *e7)
{
    (void)img; (void)emotion; (void)logErrors;
    *x = *cx = screenW / 2;
    *y = *cy = screenH / 2;
    quality(imgQ, headMove, faceSize);
    *e1 = *e2 = *e3 = *e4 = *e5 = *e6 = *e7 = 0.0;
    if (eyeGaze && toHeatMap) addPointToHeatMap(*x, *y);
    return 0;
}

int analyzeImageScrollEmo(void *img, int eyeGaze, int emotion, int toHeatMap, int *x, int *y, int *cx, int *cy,
                          int scrollW, int scrollH, int scrollX, int scrollY, int logErrors, double *imgQ,
                          double *headMove, double *faceSize, double *e1, double *e2, double *e3, double *e4,
                          double *e5, double *e6, double *e7)
{
    (void)scrollW; (void)scrollH; (void)scrollX; (void)scrollY;
    return analyzeImageEmo(img, eyeGaze, emotion, toHeatMap, x, y, cx, cy, logErrors, imgQ, headMove, faceSize,
                           e1, e2, e3, e4, e5, e6, e7);
}

/* The distance of the gaze from the point (x, y). */
int testCalibration(void *img, int x, int y, int logErrors, double *imgQ, double *headMove, double *faceSize,
                    double *distance)
{
    (void)img; (void)logErrors;
    quality(imgQ, headMove, faceSize);
    *distance = hypot(screenW / 2 - x, screenH / 2 - y);
    return 0;
}

/* Leaves the pixels after the BMP header as given (black: an empty heat map); x, y get the mean
 * of the points in the heat map. */
int getHeatMap(unsigned char *pixels, int *x, int *y)
{
    long sx = 0, sy = 0;
    (void)pixels;
    for (int i = 0; i < heatCount; i++) {
        sx += heatX[i];
        sy += heatY[i];
    }
    *x = heatCount ? (int)(sx / heatCount) : 0;
    *y = heatCount ? (int)(sy / heatCount) : 0;
    return 0;
}

int resetHeatMap(void)
{
    heatCount = 0;
    return 0;
}

int addHomographyPoints(int mx, int my, int ex, int ey)
{
    if (pairCount < MAXPOINTS) {
        measX[pairCount] = mx;
        measY[pairCount] = my;
        expX[pairCount] = ex;
        expY[pairCount] = ey;
        pairCount++;
    }
    return 0;
}

int findHomography(void)
{
    double sx = 0, sy = 0;
    for (int i = 0; i < pairCount; i++) {
        sx += expX[i] - measX[i];
        sy += expY[i] - measY[i];
    }
    shiftX = pairCount ? sx / pairCount : 0;
    shiftY = pairCount ? sy / pairCount : 0;
    return 0;
}

/* Measured point i moved by the homography; 0, 0 for an index with no point. */
int returnCorrectedHomographyPoints(int i, int *x, int *y)
{
    if (i < 0 || i >= pairCount) {
        *x = *y = 0;
        return 0;
    }
    *x = (int)lround(measX[i] + shiftX);
    *y = (int)lround(measY[i] + shiftY);
    return 0;
}

int logHomographyMatrix(const char *logPath, const char *label)
{
    char path[4096];
    unixPath(path, logPath);
    FILE *f = fopen(path, "a");
    if (!f) return 0;
    fprintf(f, "%s\n1 0 %.3f\n0 1 %.3f\n0 0 1\n", label, shiftX, shiftY);
    fclose(f);
    return 0;
}

int CleanupEndTest(void)
{
    heatCount = pairCount = calibPoints = 0;
    shiftX = shiftY = 0;
    return 0;
}

int Initialize(const char *resultsPath, int scrW, int scrH, int recW, int recH, double minQ, double maxHeadMove,
               double maxHeadZoom, double maxHeadRot, double maxCalibDist)
{
    (void)resultsPath; (void)recW; (void)recH; (void)minQ; (void)maxHeadMove; (void)maxHeadZoom; (void)maxHeadRot;
    (void)maxCalibDist;
    if (scrW > 0 && scrH > 0) {
        screenW = scrW;
        screenH = scrH;
    }
    return 0;
}

int Connect(const char *dataDir, const char *insightCode, void *frame, int opMode, int logErrors, double *imgQ)
{
    (void)dataDir; (void)insightCode; (void)frame; (void)opMode; (void)logErrors;
    *imgQ = 1.0;
    sessions++;
    return 0;
}

/* The sessions connected since the last Cleanup (the credits they used). */
int Cleanup(void)
{
    int used = sessions;
    sessions = 0;
    CleanupEndTest();
    return used;
}

int addCalibrationPoint(void *img, int x, int y, int frameNo, int midPeriod, int toHeatMap, int logErrors,
                        double *imgQ, double *headMove, double *faceSize)
{
    (void)img; (void)x; (void)y; (void)frameNo; (void)midPeriod; (void)toHeatMap; (void)logErrors;
    quality(imgQ, headMove, faceSize);
    calibPoints++;
    return 0;
}

int doCalibrate(int mode, int logErrors, int *outliers, double *reprojectionMean)
{
    (void)mode; (void)logErrors;
    *outliers = 0;
    *reprojectionMean = 0.0;
    return 0;
}

int serializeCalibration(const char *dir)
{
    char path[4096];
    unixPath(path, dir);
    strncat(path, "/calibration.txt", sizeof path - strlen(path) - 1);
    FILE *f = fopen(path, "w");
    if (!f) return 13; /* SERIALIZE_CALIB_ERROR */
    fprintf(f, "points %d\n", calibPoints);
    fclose(f);
    return 0;
}

int InitializeTestFace(const char *repositoryPath, int w, int h, const char *dataDir, double minQLive)
{
    (void)repositoryPath; (void)w; (void)h; (void)dataDir; (void)minQLive;
    return 0;
}

/* Six face checks (three of face size and position, illumination, backlight, camera noise): 0 = fine. */
int getFaceRectQuality(void *img, int *e1, int *e2, int *e3, int *e4, int *e5, int *e6)
{
    (void)img;
    *e1 = *e2 = *e3 = *e4 = *e5 = *e6 = 0;
    return 0;
}

int CleanupLiveStream(void)
{
    return 0;
}
