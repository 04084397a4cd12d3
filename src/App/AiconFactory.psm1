# The app's module: the launcher imports it and runs Start-AiconFactory on its STA thread.
function Start-AiconFactory {
    param([Parameter(Mandatory = $true)][string]$Root)
    # Loaded here, not on import, so that the module imports where Windows Forms is missing.
    Add-Type -AssemblyName System.Windows.Forms
    $form = New-Object System.Windows.Forms.Form
    $form.Text = 'あいこんふぁくとりー'
    try { [System.Windows.Forms.Application]::Run($form) } finally { $form.Dispose() }
}
Export-ModuleMember -Function Start-AiconFactory
