/*
 * Subtracts damage from health and destroys the GameObject once health reaches zero or below.
 */
using UnityEngine;

public class Health : MonoBehaviour, Damageable
{
    public int health;

    public void Damage(int amount)
    {
        health -= amount;

        if (health <= 0)
        {
            Destroy(this.gameObject);
        }
    }
}
