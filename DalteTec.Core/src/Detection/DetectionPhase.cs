/*
 * Names the stages reported in detection progress updates.
 */
namespace DalteTec.Core.Detection;

public enum DetectionPhase
{
    Preprocessing,
    GeneratingTrigrams,
    BuildingIndex,
    Comparing,
    Finalizing
}
