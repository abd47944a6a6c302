/*
 * Covers the whip item: its registration at pre-load, its hardware-store listing, its price
 * following the host's setting, and what a lash does to a worker. WhipInHandBeforeTheBotanist buys
 * and equips the whip and places the player in front of the world's botanist. After the test it
 * restores the client flag, input and equipped item. Lash simulates one primary click held for a
 * single frame and then runs four more frames so the effect can land. A WorkSpeedController value
 * of 1 means no boost.
 */
using ActuallyWorkingEmployees.Config;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing.Client;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Shop;
using S1API.Items;
using S1API.Lifecycle;
using UnityEngine;
using Xunit;

namespace ActuallyWorkingEmployees.Tests
{
    public class WhipTests
    {
        [Fact]
        public void Whip_is_registered_at_pre_load_at_its_price()
        {
            Host.Start();
            GameLifecycle.RaisePreLoad();
            var whip = ItemManager.GetDefinition("awe_whip") as StorableItemDefinition;
            Assert.NotNull(whip);
            Assert.Equal(Config.Options.WhipPrice.Value, (int)whip.BasePurchasePrice);
        }

        /// <summary>In the example's world: the hardware store and, once the whip is for sale, its listing there.</summary>
        static ShopListing WhipForSale(out ShopInterface store)
        {
            // Thirty frames give the store time to list the whip before the listing is searched by
            // item ID.
            Example.GameHost.Frames(30);
            store = ShopInterface.AllShops.Find(s => s.ShopCode == "hardware_store");
            return store.Listings.Find(l => l.Item.ID == "awe_whip");
        }

        /// <summary>In the example's world as the host: buys the whip and takes it in hand; the player's eyes are two metres before the world's botanist at work.</summary>
        static void WhipInHandBeforeTheBotanist(System.Action<Botanist> test) => Host.InWorld(prop =>
        {
            var listing = WhipForSale(out var store);
            store.Purchase(listing);
            var inventory = PlayerInventory.Instance;
            inventory.Equip(inventory.hotbarSlots.Find(s => s.ItemInstance?.Definition == listing.Item));
            var worker = (Botanist)prop.Employees.Find(e => e is Botanist);
            // Moves the player by the gap between the camera and a point 2 metres toward negative
            // z from the worker, so the camera ends on that point.
            Player.Local.transform.position += worker.transform.position - new Vector3(0f, 0f, 2f) - PlayerCamera.Instance.transform.position;
            try { test(worker); }
            finally
            {
                InstanceFinder.IsClient = false;
                GameInput.ButtonsDown.Clear();
                PlayerInventory.Instance.Equip(null);
            }
        });

        static void Lash()
        {
            GameInput.ButtonsDown.Add(GameInput.ButtonCode.PrimaryClick);
            Example.GameHost.Frames(1);
            // Clearing after one frame makes this a single press rather than a held button.
            GameInput.ButtonsDown.Clear();
            Example.GameHost.Frames(4);
        }

        [Fact]
        public void Whip_is_for_sale_at_the_hosts_price_and_bought_into_the_inventory() => Host.InWorld(_ =>
        {
            var listing = WhipForSale(out var store);
            Assert.Equal(Options.WhipPrice.Value, (int)listing.Item.BasePurchasePrice);
            Assert.True(store.Purchase(listing));
            Assert.Contains(PlayerInventory.Instance.hotbarSlots, s => s.ItemInstance?.Definition == listing.Item);

            // As a client, a host value of 250 must reach the price of the existing listing within
            // 30 frames.
            InstanceFinder.IsServer = false;
            InstanceFinder.IsClient = true;
            try
            {
                Options.WhipPrice.SetHostValue("250");
                Example.GameHost.Frames(30);
                Assert.Equal(250, (int)listing.Item.BasePurchasePrice);
            }
            finally
            {
                Options.WhipPrice.ClearHostValue();
                InstanceFinder.IsClient = false;
            }
        });

        [Fact]
        public void Each_lash_adds_a_boost_and_makes_the_worker_flinch_and_too_many_quick_lashes_drop_it() => WhipInHandBeforeTheBotanist(worker =>
        {
            // Each lash adds WhipBoostPercent per cent; with 20 the values go 1.2, then 1.4, and
            // the third quick lash drops back to 1.
            float step = Options.WhipBoostPercent.Value / 100f;
            Lash();
            Assert.Equal(1f + step, worker.WorkSpeedController.Value, 3);
            Assert.True(worker.Avatar.Animation._animator.IsTriggerSet("Flinch_Heavy"));
            Lash();
            Assert.Equal(1f + 2 * step, worker.WorkSpeedController.Value, 3);
            Lash();
            Assert.Equal(1f, worker.WorkSpeedController.Value, 3);
        });

        [Fact]
        public void A_lash_at_half_past_eleven_lasts_its_minutes_past_midnight() => WhipInHandBeforeTheBotanist(worker =>
        {
            var clock = TimeManager.Instance;
            try
            {
                Assert.True(Options.WhipBoostMinutes.TrySet("90", out _));
                // Clock times are hhmm integers: 90 minutes from 2330 ends at 100, so the boost
                // must still hold at 59 and be gone at 100, past midnight.
                clock.SkipToTimeAndSync(2330);
                Lash();
                clock.SkipToTimeAndSync(59);
                Example.GameHost.Frames(10);
                Assert.True(worker.WorkSpeedController.Value > 1f);
                clock.SkipToTimeAndSync(100);
                Example.GameHost.Frames(10);
                Assert.Equal(1f, worker.WorkSpeedController.Value, 3);
            }
            finally { Options.WhipBoostMinutes.ResetToDefault(); }
        });

        [Fact]
        public void A_guests_lash_is_applied_by_the_host_and_answered() => WhipInHandBeforeTheBotanist(worker =>
        {
            // A connection with client ID 7 is registered with the server manager, so a lash made
            // as a client has a sender the host side can find.
            var connection = new NetworkConnection { ClientId = 7 };
            connection.ClientManager = InstanceFinder.ClientManager = new ClientManager { Connection = connection, Server = InstanceFinder.ServerManager };
            InstanceFinder.ServerManager.Clients[7] = connection;
            try
            {
                InstanceFinder.IsServer = false;
                InstanceFinder.IsClient = true;
                Example.GameHost.Frames(1);
                Lash();
                Assert.True(worker.WorkSpeedController.Value > 1f);
                // The boost appears on the worker, and the latest notification must contain the
                // text naming the worker.
                Assert.Contains("Bea Grower works", NotificationsManager.Instance.Sent[NotificationsManager.Instance.Sent.Count - 1]);
            }
            finally
            {
                // Removing client 7 and clearing the client manager keeps later tests from seeing
                // a guest.
                InstanceFinder.ServerManager.Clients.Remove(7);
                InstanceFinder.ClientManager = null;
            }
        });
    }
}
