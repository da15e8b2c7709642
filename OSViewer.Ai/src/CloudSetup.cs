/*
 * Three cases a cloud setup can fall into, with no behaviour attached.
 */
namespace OSViewer.Ai;

public enum CloudSetup
{
    OneStep,
    TwoStepSameVendor,
    NeedsSpeechVendor,
}
