namespace ALMERO.Veri;

/// <summary>
/// Testlerin zamanla çalışan akışları sabitleyebilmesi için küçük kanca. Kaynak verilmezse davranış olduğu gibi kalır.
/// </summary>
public static class Saat
{
    public static Func<DateTime>? Kaynak { get; set; }

    /// <summary>
    /// A value pinned with Sabitle takes priority over Kaynak, and Kaynak takes priority over the
    /// system clock.
    /// </summary>
    public static DateTime Simdi => Sabit.Value ?? Kaynak?.Invoke() ?? DateTime.Now;
    public static DateTime Bugun => Simdi.Date;
    public static bool SabitMi => Sabit.Value.HasValue || Kaynak != null;

    /// <summary>Verilen async zincirindeki tüm işlemler aynı zamanı görür; test sonunda eski değer geri gelir.</summary>
    public static IDisposable Sabitle(DateTime zaman)
    {
        // The earlier value is saved so that nested Sabitle calls restore in reverse order on
        // Dispose.
        var onceki = Sabit.Value;
        Sabit.Value = zaman;
        return new Geri(() => Sabit.Value = onceki);
    }

    /// <summary>
    /// AsyncLocal keeps the pinned time within the current async flow, so parallel tests do not see
    /// each other's times.
    /// </summary>
    static readonly AsyncLocal<DateTime?> Sabit = new();
    sealed class Geri(Action islem) : IDisposable
    {
        /// <summary>
        /// Clearing the action makes a second Dispose do nothing, so it cannot restore a stale
        /// value.
        /// </summary>
        Action? _islem = islem;
        public void Dispose() { _islem?.Invoke(); _islem = null; }
    }
}
