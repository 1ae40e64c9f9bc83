/*
 * Device result codes: negative values are failures and 1 means success.
 */
namespace TorleTor
{
    public enum ZkDeviceError
    {
        OperationFailedOrDataNotExist = -100,
        TransmittedDataLengthIsIncorrect = -10,
        DataAlreadyExists = -5,
        SpaceIsNotEnough = -4,
        ErrorSize = -3,
        ErrorInFileReadOrWrite = -2,
        SdkIsNotInitializedAndNeedsToBeReconnected = -1,
        /// <summary>
        /// Zero is not success; it covers data that is missing or repeated.
        /// </summary>
        DataNotFoundOrDataRepeated = 0,
        OperationIsCorrect = 1,
        ParameterIsIncorrect = 4,
        /// <summary>
        /// 0x65 is 101, the only positive failure code besides 4.
        /// </summary>
        ErrorInAllocatingBuffer = 0x65
    }
}
