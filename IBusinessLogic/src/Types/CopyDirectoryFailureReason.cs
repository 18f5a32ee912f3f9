/*
 * Lists the reasons a directory copy can fail, as a plain enum.
 */
namespace IBusinessLogic.Types {
    public enum CopyDirectoryFailureReason {

        ILLEGALCHARACTERS,
        OTHER,
        NotFound
    }
}
