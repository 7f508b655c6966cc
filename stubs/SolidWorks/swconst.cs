// Plain stand-in for SolidWorks and its interop assemblies: the swconst enum values the project uses.
namespace SolidWorks.Interop.swconst
{
    public enum swAnnotationType_e { swDisplayDimension = 4 }
    public enum swBodyType_e { swAllBodies = -1, swSolidBody = 0, swSheetBody = 1 }
    public enum swComponentSuppressionState_e { swComponentSuppressed = 0 }
    public enum swComponentVisibilityState_e { swComponentHidden = 0 }
    public enum swDocumentTypes_e { swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }
    public enum swEndConditions_e { swEndCondBlind = 0, swEndCondThroughAll = 1, swEndCondOffsetFromSurface = 5, swEndCondMidPlane = 6, swEndCondUpToSelection = 10, swEndCondUpToNext = 11 }
    public enum swPersistReferencedObjectStates_e { swPersistReferencedObject_Ok = 0 }
    public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1 }
    public enum swSaveAsVersion_e { swSaveAsCurrentVersion = 0 }
    public enum swSelectOption_e { swSelectOptionDefault = 0 }
    public enum swSelectType_e
    {
        swSelEDGES = 1, swSelFACES = 2, swSelVERTICES = 3, swSelDATUMPLANES = 4, swSelSKETCHES = 9, swSelSKETCHSEGS = 10,
        swSelDIMENSIONS = 14, swSelBODYFEATURES = 22, swSelEXTSKETCHSEGS = 45, swSelSURFACEBODIES = 75, swSelSOLIDBODIES = 76
    }
    public enum swSketchSegments_e { swSketchLINE = 0 }
    public enum swStartConditions_e { swStartSketchPlane = 0 }
    public enum swTangencyType_e { swTangencyNone = 0 }
    public enum swThinWallType_e { swThinWallOneDirection = 0 }
    public enum swTwistControlType_e { swTwistControlFollowPath = 0 }
    /// <summary>
    /// Empty in this stub, unlike the SolidWorks interop enum, which defines fastener type members,
    /// so no fastener type can be named here.
    /// </summary>
    public enum swWzdHoleStandardFastenerTypes_e { }
}
