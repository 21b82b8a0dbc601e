/*
 * Names camera light shadow settings; Original, being first, is the zero default.
 */
namespace Timber.Camera {
  public enum CameraLightShadows { Original, Off, Hard, Soft }
}
