/*
 * One sign-in try with its time and result; username and address may be null.
 */
namespace VelteDor.Data.Entities;

public class LoginAttempt
{
    public long Id { get; set; }
    public string? Username { get; set; }
    public string? IpAddress { get; set; }
    public DateTime AttemptedAt { get; set; }
    public bool Success { get; set; }
}
