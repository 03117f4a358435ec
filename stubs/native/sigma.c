/* Stand-in for the EPID provisioning library: the platform's EPID key is always in place here. */
int ProvisionEpid(void)
{
    return 0;
}
