/*
 * An immutable snapshot of the updater's state, holding a status and its user-facing message. The
 * factories fix those two. UpdateMonitor.DownloadAsync builds the Downloading and Verifying states
 * from Available using `with`, adding the stage and byte counts. So every change is published as a
 * new value rather than by mutating a shared one.
 */
namespace ProxySwitcher.Core;

public sealed record UpdateObservation(UpdateStatus Status, string Message)
{
    public UpdateFailureCode FailureCode { get; init; }
    public int? HttpStatus { get; init; }
    public Version? AvailableVersion { get; init; }
    public UpdateStage Stage { get; init; }
    /// <summary>
    /// Runs from 0 to 100: DownloadAsync starts it at 0 and sets 100 once all offer.Length bytes
    /// are in, before verifying.
    /// </summary>
    public int? DownloadPercent { get; init; }
    public long? DownloadedBytes { get; init; }
    public long? TotalBytes { get; init; }

    /// <summary>
    /// A running check reports Idle, the same status as no finished check, so only the message
    /// tells the two apart.
    /// </summary>
    internal static UpdateObservation Checking() => new(UpdateStatus.Idle, "Проверяем обновления…");

    internal static UpdateObservation UpToDate(Version current) =>
        new(UpdateStatus.UpToDate, "Установлена последняя версия " + AppVersionInfo.FormatForDisplay(current) + ".");

    internal static UpdateObservation Available(Version version) =>
        new(UpdateStatus.Available, "Доступна версия " + AppVersionInfo.FormatForDisplay(version) + ". Нажмите «Обновить», когда будете готовы.") { AvailableVersion = version };

    /// <summary>
    /// Any code not listed falls back to the generic check-failure text; the code and any HTTP
    /// status stay on the record beside the message.
    /// </summary>
    internal static UpdateObservation Failure(UpdateFailureCode code, int? httpStatus = null) => new(UpdateStatus.Failed, code switch
    {
        UpdateFailureCode.InvalidConfiguration => "Обновления не настроены или конфигурация канала недействительна.",
        UpdateFailureCode.NetworkError => "Не удалось связаться с сервером обновлений.",
        UpdateFailureCode.HttpError => "Сервер обновлений вернул ошибку.",
        UpdateFailureCode.InvalidSignature => "Подпись обновления недействительна; обновление отклонено.",
        UpdateFailureCode.InvalidOffer => "Описание обновления повреждено; обновление отклонено.",
        UpdateFailureCode.OfferExpired => "Описание обновления устарело; обновление отклонено.",
        UpdateFailureCode.DownloadFailed => "Не удалось загрузить обновление.",
        UpdateFailureCode.SizeMismatch => "Размер загруженного обновления не совпадает с подписанным; файл отклонён.",
        UpdateFailureCode.HashMismatch => "Контрольная сумма загруженного обновления не совпадает с подписанной; файл отклонён.",
        _ => "Не удалось проверить обновления.",
    }) { FailureCode = code, HttpStatus = httpStatus };
}
