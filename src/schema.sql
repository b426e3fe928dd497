-- The table that SharedComponent maps: one shared component of a team.
CREATE TABLE components (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    uploader_id uuid NOT NULL,
    name text NOT NULL,
    description text,
    team_id uuid NOT NULL,
    ghuser_path text NOT NULL,
    version integer NOT NULL DEFAULT 1,
    created_at timestamptz NOT NULL DEFAULT now()
);
