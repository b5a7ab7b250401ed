// Dashboard script: the hooks the views carry.
