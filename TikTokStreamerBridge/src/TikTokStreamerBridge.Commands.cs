/*
 * Carries out text commands from chat or TikTok. ChatCommandHandler.Execute splits a command on
 * spaces and handles buff, spawn and notify itself. Anything else goes to the game console
 * unchanged, and a failure is logged as a warning rather than thrown. GiveBuff puts a named buff
 * on the local player, or on the entity whose id is given, and for a positive duration schedules
 * its removal. SpawnAroundPlayer places entities on a circle round a player.
 */
using System;
using System.Globalization;
using UnityEngine;

public partial class TikTokStreamerBridge
{
    // เสก entity ชนิด entityClassId จำนวน count ตัว รอบตัวผู้เล่นที่ระยะ radius แล้วใส่ลงโลก — ต้องเรียกจาก main thread
    private static void SpawnAroundPlayer(EntityPlayer player, int entityClassId, int count, float radius)
    {
        Vector3 center = player.GetPosition();
        for (int i = 0; i < count; i++)
        {
            // Random.Range with ints excludes the upper bound, so the angle is a whole degree from
            // 0 to 359, turned into radians. At 90 degrees cos is 0 and sin is 1, so the entity
            // lands radius units along +z from the player, at the player's height.
            double angle = UnityEngine.Random.Range(0, 360) * Math.PI / 180.0;
            Vector3 pos = new Vector3(center.x + radius * (float)Math.Cos(angle), center.y, center.z + radius * (float)Math.Sin(angle));
            GameManager.Instance.World.SpawnEntityInWorld(EntityFactory.CreateEntity(entityClassId, pos));
        }
    }

    // ตายแล้วของไม่หล่น: DropOnDeath = 0
    private static void EnforceNoDrop()
    {
        GamePrefs.Set(EnumGamePrefs.DropOnDeath, 0);
    }

    // คำสั่งแชท/TikTok ที่ไม่มี endpoint รับ (?cmd= หรือ body POST) — รันบน main thread
    public static class ChatCommandHandler
    {
        public static void Execute(string cmd)
        {
            try
            {
                // Empty entries are dropped, so "spawn   3" gives two parts, and a blank or
                // all-space command returns here.
                string[] parts = cmd.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) return;
                string verb = parts[0].ToLower();
                // A bare "buff" with no name fails this test and goes on to the game console as
                // typed.
                if (verb == "buff" && parts.Length > 1) { GiveBuff(parts); }
                else if (verb == "spawn")
                {
                    int n;
                    // A missing or non-numeric count becomes 1, so "spawn" and "spawn abc" both
                    // spawn one.
                    if (parts.Length < 2 || !int.TryParse(parts[1], out n)) n = 1;
                    SpawnZombiesForMission(n);
                }
                else if (verb == "notify") { NotifyStreamer(cmd.Trim().Substring(parts[0].Length).Trim()); }
                else { SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync(cmd, null); }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[TikTokStreamerBridge] รันคำสั่ง '" + cmd + "' ไม่สำเร็จ: " + ex.Message);
            }
        }

        // buff <ชื่อบัฟ> [วินาที] [entityId] — ไม่ส่ง id = ผู้เล่นในเครื่อง; วินาที > 0 = ถอดบัฟเองเมื่อครบเวลา
        static void GiveBuff(string[] parts)
        {
            string buffName = parts[1];
            float seconds = 0f;
            // Parsed with the invariant culture, so "2.5" always means two and a half seconds; a
            // failed parse leaves 0, which schedules no removal.
            if (parts.Length > 2) float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
            World world = GameManager.Instance.World;
            EntityAlive target = world.GetPrimaryPlayer();
            int id;
            // A non-numeric id keeps the local player, while an unknown id or an entity that is
            // not EntityAlive makes the target null.
            if (parts.Length > 3 && int.TryParse(parts[3], out id)) target = world.GetEntity(id) as EntityAlive;
            if (target == null)
            {
                Debug.LogWarning("[TikTokStreamerBridge] ไม่พบเป้าหมายของบัฟ " + buffName);
                return;
            }
            target.Buffs.AddBuff(buffName);
            Debug.Log("[TikTokStreamerBridge] ใส่บัฟ " + buffName + " ให้ ID " + target.entityId);
            if (seconds > 0f)
            {
                // The id and the local flag are copied out for the delayed callback. Seconds
                // become milliseconds, so 2.5 gives 2500.
                int targetId = target.entityId;
                bool isLocal = target is EntityPlayerLocal;
                ScheduleBuffExpire((int)(seconds * 1000f), () => QueueAutoRemoveBuffs(targetId, new string[] { buffName }, isLocal, buffName));
            }
        }
    }
}
