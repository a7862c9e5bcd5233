/*
 * Named set of integer keys; Key1 and Key2 unmask and check entry-table records.
 */
namespace PckCore;

public sealed record PckKeyProfile(
    string Name,
    int Key1,
    int Key2,
    int Asig1,
    int Asig2,
    int Fsig1,
    int Fsig2);
