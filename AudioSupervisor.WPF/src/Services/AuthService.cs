using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using AudioSupervisor.Core.Models;

namespace AudioSupervisor.WPF.Services;

/// <summary>
/// Utilisateurs de la table Users (mots de passe BCrypt) et sessions du serveur web, gardées en
/// mémoire jusqu'à la fermeture du programme. L'admin créé avec la base n'a pas de mot de passe
/// connu : le premier se choisit dans Configuration → Utilisateurs.
/// </summary>
public static class AuthService
{
    private static readonly ConcurrentDictionary<string, string> _sessions = new();

    public static List<(string Username, string Role)> GetAllUsers()
    {
        using var db = DatabaseService.CreateContext();
        return db.Users.OrderBy(u => u.Username).AsEnumerable()
            .Select(u => (u.Username, u.Role)).ToList();
    }

    /// <summary>
    /// Crée l'utilisateur ou met à jour son mot de passe et son rôle.
    /// </summary>
    public static void SetUser(string username, string password, string role)
    {
        using var db = DatabaseService.CreateContext();
        var user = db.Users.FirstOrDefault(u => u.Username == username);
        if (user == null)
        {
            user = new User { Username = username };
            db.Users.Add(user);
        }
        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(password);
        user.Role = role;
        db.SaveChanges();
    }

    /// <summary>
    /// Returns a new session token, or null when the user is unknown, disabled or the password
    /// does not match.
    /// </summary>
    public static string? Login(string username, string password)
    {
        using var db = DatabaseService.CreateContext();
        var user = db.Users.FirstOrDefault(u => u.Username == username && u.Enabled);
        if (user == null || !VerifyPassword(password, user.PasswordHash))
            return null;

        user.LastLogin = DateTime.UtcNow;
        db.SaveChanges();

        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _sessions[token] = user.Username;
        return token;
    }

    public static bool IsAdmin(string? token)
    {
        if (string.IsNullOrEmpty(token) || !_sessions.TryGetValue(token, out var username))
            return false;

        using var db = DatabaseService.CreateContext();
        return db.Users.Any(u => u.Username == username && u.Enabled && u.Role == "admin");
    }

    private static bool VerifyPassword(string password, string hash)
    {
        try
        {
            return BCrypt.Net.BCrypt.Verify(password, hash);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
