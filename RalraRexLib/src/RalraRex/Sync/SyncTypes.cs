namespace RalraRex.Sync
{
    /// <summary>
    /// The part of the program that queued an action; stored as an int in the queue tables.
    /// </summary>
    public enum Initiator { ServiceSide, EVENTOR, INDEXER, DOWN_QUEUE_PROCESSOR, IN_SYNCER }

    public enum ActionType { RENAME, DELETE, MAKE_DIR }

    /// <summary>
    /// Producers queue FOLDER and consumers test DIR: both name one value.
    /// </summary>
    public enum ResourceType { FILE, FOLDER, DIR = FOLDER }
}
