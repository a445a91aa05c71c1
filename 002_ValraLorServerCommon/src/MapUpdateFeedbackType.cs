/*
 * Feedback categories numbered 1 through 5, with no member at 0.
 */
namespace ValraLor.ServerCommon;

public enum MapUpdateFeedbackType
{
    MapUpdate = 1,         
    AddMap = 2,             
    Suggestion = 3         
    ,RestoreArchive = 4    
    ,StoreCollect = 5     
}
