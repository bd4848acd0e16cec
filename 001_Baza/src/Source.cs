namespace Baza;

/// <summary>Исходный текст (.ф или .бз) под именем, которое называют его диагностики.</summary>
public sealed record Source(string Name, string Text);
