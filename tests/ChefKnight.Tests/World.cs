using System.IO;
using UnityEngine;

namespace ChefKnight.Tests
{
    // A fresh engine world and a fresh save folder for each test.
    static class World
    {
        public static void Reset()
        {
            Host.Reset();
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "ChefKnightTests", Path.GetRandomFileName());
        }
    }
}
