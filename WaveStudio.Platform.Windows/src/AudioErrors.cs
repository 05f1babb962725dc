using WaveStudio.Core;

namespace WaveStudio.Platform.Windows;

/// <summary>
/// Сообщения для пользователя об ошибках устройств: код ошибки Core Audio переводится в
/// понятную причину, прочие ошибки передают свой текст.
/// </summary>
internal static class AudioErrors
{
    /// <summary>ERROR_NOT_FOUND: no such endpoint, or no default one (see WasapiDevices.Open).</summary>
    private const int NotFound = unchecked((int)0x80070490);
    /// <summary>E_ACCESSDENIED: the privacy settings deny the microphone.</summary>
    private const int AccessDenied = unchecked((int)0x80070005);
    /// <summary>AUDCLNT_E_DEVICE_INVALIDATED: the device was unplugged or disabled.</summary>
    private const int DeviceInvalidated = unchecked((int)0x88890004);
    /// <summary>AUDCLNT_E_DEVICE_IN_USE: another program holds the device exclusively.</summary>
    private const int DeviceInUse = unchecked((int)0x8889000A);

    /// <summary>The input did not answer while the capture stream was opening.</summary>
    public static string InputUnavailable => Loc.L("Микрофон не отвечает. Проверьте подключение или выберите другой микрофон.");

    /// <summary>The input could not be opened; <paramref name="chosen"/> tells a chosen device from the default one.</summary>
    public static StudioException Capture(Exception error, bool chosen) => new StudioException(error.HResult switch
    {
        NotFound or DeviceInvalidated => chosen
            ? Loc.L("Сохранённый микрофон сейчас не подключён. Подключите его или выберите другой.")
            : Loc.L("Микрофон не найден. Подключите микрофон."),
        AccessDenied => Loc.L("Windows запрещает приложению доступ к микрофону. Разрешите его в параметрах конфиденциальности."),
        DeviceInUse => Loc.L("Микрофон занят другой программой."),
        _ => Loc.L("Не удалось открыть микрофон: {0}", error.Message),
    });

    /// <summary>The output could not be opened or started; <paramref name="chosen"/> as in <see cref="Capture"/>.</summary>
    public static StudioException Playback(Exception error, bool chosen) => new StudioException(error.HResult switch
    {
        NotFound or DeviceInvalidated => chosen
            ? Loc.L("Сохранённое устройство вывода сейчас не подключено. Подключите его или выберите другое.")
            : Loc.L("Устройство вывода не найдено. Подключите наушники или динамики."),
        DeviceInUse => Loc.L("Устройство вывода занято другой программой."),
        _ => Loc.L("Не удалось воспроизвести звук: {0}", error.Message),
    });

    /// <summary>A running stream failed; <paramref name="input"/> is true for the microphone.</summary>
    public static StudioException Lost(Exception error, bool input) => error.HResult == DeviceInvalidated
        ? new StudioException(input ? Loc.L("Микрофон отключён во время записи.") : Loc.L("Устройство вывода отключено во время воспроизведения."))
        : new StudioException(input ? Loc.L("Запись прервана: {0}", error.Message) : Loc.L("Воспроизведение прервано: {0}", error.Message));
}
