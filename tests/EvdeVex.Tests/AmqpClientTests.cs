/*
 * Checks how AmqpClient.BuildBindingKeys adds routing keys to the broadcast and per-user direct
 * keys as the customer, company and branch become known.
 */
using EvdeVex.Core.Comms;
using Xunit;

namespace EvdeVex.Tests;

public class AmqpClientTests
{
    [Fact]
    public void BuildBindingKeys_widens_with_the_known_customer_company_and_branch()
    {
        Assert.Equal(new[] { "genesis.all.#", "genesis.link.direct.u1" }, AmqpClient.BuildBindingKeys("", "01", "02", "u1"));
        // A customer with company "01" but an empty branch gets only its customer wildcard and no
        // branch key.
        Assert.Equal(new[] { "genesis.all.#", "genesis.link.direct.u1", "genesis.customer.c9.#" },
            AmqpClient.BuildBindingKeys("c9", "01", "", "u1"));
        // With customer, company and branch all set, a branch wildcard and a per-user branch key
        // follow the customer wildcard, in that order.
        Assert.Equal(new[]
        {
            "genesis.all.#", "genesis.link.direct.u1", "genesis.customer.c9.#",
            "genesis.customer.c9.branch.01.02.#", "genesis.customer.c9.branch.01.02.user.u1",
        }, AmqpClient.BuildBindingKeys("c9", "01", "02", "u1"));
    }
}
