/*
 * Keeps favourite systems as one JSON array of FavoriteSystem in SecureStorage under the key
 * "favorites", matching entries on the pair Id and UserId. Each operation reads and deserializes
 * the whole array, changes it in memory and, when it writes, serializes and stores the whole array
 * again. Overloads taking a FavoriteSystem only forward its Id and UserId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriviRo.Models;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace PriviRo.ViewModels
{
    public class FavoriteSystemVM
    {
        public static bool IsFavorite(FavoriteSystem favorite)
        {
            return IsFavorite(favorite.Id, favorite.UserId);
        }

        public static bool IsFavorite(uint systemId, uint userId)
        {
            // Waits on the async read synchronously; a missing or empty value means nothing is
            // stored, so the answer is false.
            string json_str = SecureStorage.GetAsync("favorites").Result;

            if (string.IsNullOrEmpty(json_str))
                return false;

            var sys_list = JsonConvert.DeserializeObject<List<FavoriteSystem>>(json_str);

            // Both ids must match, so the same system id stored under two different UserId values
            // counts as two separate favorites.
            return sys_list.FirstOrDefault(sys => sys.Id == systemId && sys.UserId == userId) != null;
        }

        public static async Task UpdateFavoriteSystemName(FavoriteSystem favorite, string newName)
        {
            await UpdateFavoriteSystemName(favorite.Id, favorite.UserId, newName);
        }

        public static async Task UpdateFavoriteSystemName(uint systemId, uint userId, string newName)
        {
            string json_str = SecureStorage.GetAsync("favorites").Result;

            if (string.IsNullOrEmpty(json_str))
                return;

            var sys_list = JsonConvert.DeserializeObject<List<FavoriteSystem>>(json_str);

            var target = sys_list.
                FirstOrDefault(sys => sys.Id == systemId && sys.UserId == userId);

            // Storage is rewritten only when a matching entry exists and its Description differs
            // from newName; an empty store or an unknown pair leaves everything untouched.
            if (target != null && target.Description != newName)
            {
                target.Description = newName;
                await SecureStorage.SetAsync("favorites", JsonConvert.SerializeObject(sys_list));
            }
        }

        public static async Task RemoveFavorite(FavoriteSystem favorite)
        {
            await RemoveFavorite(favorite.Id, favorite.UserId);
        }

        public static async Task RemoveFavorite(uint systemId, uint userId)
        {
            string json_str = await SecureStorage.GetAsync("favorites");

            List<FavoriteSystem> sys_list;

            // An empty store becomes an empty list, so removing from it still writes back a
            // serialized empty array.
            if (string.IsNullOrEmpty(json_str))
            {
                sys_list = new List<FavoriteSystem>();
            }
            else
            {
                sys_list = JsonConvert.DeserializeObject<List<FavoriteSystem>>(json_str);
            }

            sys_list.RemoveAll(new Predicate<FavoriteSystem>(sys => sys.Id == systemId && sys.UserId == userId));

            // The list is written back even when no entry matched.
            await SecureStorage.SetAsync("favorites", JsonConvert.SerializeObject(sys_list));
        }

        public static async Task ToggleFavorites(FavoriteSystem favorite, string systemName)
        {
            await ToggleFavorites(favorite.Id, favorite.UserId, systemName);
        }

        public static async Task ToggleFavorites(uint systemId, uint userId, string systemName)
        {
            string json_str = await SecureStorage.GetAsync("favorites");

            List<FavoriteSystem> sys_list;

            if (string.IsNullOrEmpty(json_str))
            {
                sys_list = new List<FavoriteSystem>();
            }
            else
            {
                sys_list = JsonConvert.DeserializeObject<List<FavoriteSystem>>(json_str);
            }

            // Membership is decided by IsFavorite, which reads and deserializes the stored array a
            // second time instead of searching sys_list.
            if (!IsFavorite(systemId, userId))
            {
                // A new entry takes systemName as its Description.
                sys_list.Add(new FavoriteSystem { Id = systemId, Description = systemName, UserId = userId });
            }
            else
            {
                // RemoveAll drops every entry with this pair, duplicates included.
                sys_list.RemoveAll(new Predicate<FavoriteSystem>(sys => sys.Id == systemId && sys.UserId == userId));
            }

            await SecureStorage.SetAsync("favorites", JsonConvert.SerializeObject(sys_list));
        }

        public static async Task<List<FavoriteSystem>> GetFavorites()
        {
            string json_str = await SecureStorage.GetAsync("favorites");

            List<FavoriteSystem> sys_list;

            // A missing or empty value yields a new empty list rather than null.
            if (string.IsNullOrEmpty(json_str))
            {
                sys_list = new List<FavoriteSystem>();
            }
            else
            {
                sys_list = JsonConvert.DeserializeObject<List<FavoriteSystem>>(json_str);
            }

            return sys_list;
        }
    }
}
